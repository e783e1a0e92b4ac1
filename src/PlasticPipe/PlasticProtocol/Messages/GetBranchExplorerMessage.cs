/*
 * Requests branch explorer data for a repository within a time range. It is sent as the version
 * byte, the repository id, and the start and end instants as 64-bit UTC tick counts.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchExplorerMessage : INetworkMessage
    {
        public byte Version;

        public Codice.CM.Common.RepId RepId;
        public long UtcStartTicks;
        public long UtcEndTicks;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Start is written before end and read in that order. Swapping either side alone would
            // silently exchange the range bounds.
            writer.WriteInt64(UtcStartTicks);
            writer.WriteInt64(UtcEndTicks);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            UtcStartTicks = reader.ReadInt64();
            UtcEndTicks = reader.ReadInt64();
        }
    }
}
