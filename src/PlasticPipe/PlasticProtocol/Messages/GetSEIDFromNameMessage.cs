using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSEIDFromNameMessage : INetworkMessage
    {
        public byte Version;

        public string Name;
        public bool IsGroup;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            // Layout is version, Name, IsGroup. The bool follows the string, so Deserialize must
            // read the string first or the flag would be taken from inside the name's bytes.
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(Name);
            writer.WriteBool(IsGroup);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            Name = reader.ReadString();
            IsGroup = reader.ReadBoolean();
        }
    }
}
