/*
 * Asks for merge links from a starting point given in UTC ticks. It sends a version byte, the
 * repository id and then FromUtcTicks as an unsigned 64-bit value. These are read back in the same
 * order, using ReadUInt64 so that the signedness matches.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMergeLinksMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;

        public ulong FromUtcTicks;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteUInt64(FromUtcTicks);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            FromUtcTicks = reader.ReadUInt64();
        }
    }
}
