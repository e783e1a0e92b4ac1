/*
 * Asks for the lock rule of a repository that is named by a string rather than by a RepId. It
 * sends a version byte and then the name.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetLockRuleMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, and Deserialize reads the version through the zero-or-one helper.
        /// </summary>
        public byte Version = 1;
        public string RepName;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            writer.WriteString(RepName);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            RepName = reader.ReadString();
        }
    }
}
