/*
 * Writes a version byte, a repository id, a marker id and a CsetId, then reads them back in the
 * same order. Only version 0 is accepted on read.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MarkChangesetMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long MarkerId;
        public long CsetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // MarkerId is written before CsetId. Both are 64-bit, so reordering only one side
            // would swap them silently.
            writer.WriteInt64(MarkerId);
            writer.WriteInt64(CsetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
            CsetId = reader.ReadInt64();
        }
    }
}
