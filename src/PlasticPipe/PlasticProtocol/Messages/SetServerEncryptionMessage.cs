/*
 * Sets encryption for a server under version one, sending the server name, a setting typed as
 * EnumCompressionType, and a password. Each string is preceded by a presence flag, so either may
 * be null. The setting is always written between them as a 16-bit integer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetServerEncryptionMessage : INetworkMessage
    {
        public byte Version = 1;

        public string Server;
        public EnumCompressionType Encryption;
        public string Password;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteBool(Server != null);
            if (Server != null)
            {
                writer.WriteString(Server);
            }
            writer.WriteInt16((short)Encryption);
            writer.WriteBool(Password != null);
            if (Password != null)
            {
                writer.WriteString(Password);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);
            if (reader.ReadBoolean())
            {
                Server = reader.ReadString();
            }
            Encryption = (EnumCompressionType)reader.ReadInt16();
            if (reader.ReadBoolean())
            {
                Password = reader.ReadString();
            }
        }
    }
}
