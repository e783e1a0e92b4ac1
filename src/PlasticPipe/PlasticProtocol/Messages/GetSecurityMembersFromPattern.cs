using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSecurityMembersFromPattern : INetworkMessage
    {
        public byte Version;

        public string Pattern;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A presence flag precedes Pattern so that null round-trips: false means no string
            // follows.
            writer.WriteBool(Pattern != null);
            if (Pattern != null)
                writer.WriteString(Pattern);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // When the flag is false, Pattern keeps its current value, which is null on a new
            // instance.
            if (reader.ReadBoolean())
                Pattern = reader.ReadString();
        }
    }
}
