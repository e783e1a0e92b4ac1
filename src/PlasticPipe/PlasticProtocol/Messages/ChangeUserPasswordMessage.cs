using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ChangeUserPasswordMessage : INetworkMessage
    {
        public byte Version;

        public string OldPassword;
        public string NewPassword;

        /// <summary>
        /// Serialize the supported Version of the message in byte.
        /// </summary>
        /// <param name="writer">Writer that contains the serialized message.</param>
        public void Serialize(PlasticBinaryWriter writer)
        {
            // Version byte first, then OldPassword and NewPassword. Both are plain strings, so
            // swapping the order here or in Deserialize would silently exchange the two passwords.
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(OldPassword);
            writer.WriteString(NewPassword);
        }

        /// <summary>
        /// Deserialize the message in byte.
        /// </summary>
        /// <param name="writer">Reader that contains the serialized message.</param>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            OldPassword = reader.ReadString();
            NewPassword = reader.ReadString();
        }
    }
}
