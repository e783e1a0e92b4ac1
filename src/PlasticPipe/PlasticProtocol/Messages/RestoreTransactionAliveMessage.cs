/*
 * Carries a version byte and, only for version 1, a 32-bit timeout after it. Version 0 messages
 * hold no timeout, and Deserialize then leaves TimeOut at -1.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RestoreTransactionAliveMessage : INetworkMessage
    {
        public byte Version = 1;
        public int TimeOut = -1;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (Version == 1)
                writer.WriteInt32(TimeOut);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            // Reset first so a version 0 read never keeps a value from an earlier Deserialize on
            // the same instance.
            TimeOut = -1;

            if (Version == 1)
                TimeOut = reader.ReadInt32();
        }
    }
}
