/*
 * Carries nothing but a version byte, which defaults to 1. Deserialize accepts 0 or 1 and throws
 * for any other value.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class KeepTransactionAliveMessage : INetworkMessage
    {
        public byte Version = 1;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
        }
    }
}
