/*
 * Writes a version byte, a repository id and a 64-bit marker id, then reads them back in that
 * order. Only version 0 is accepted.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteMarkerMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long MarkerId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(MarkerId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // A nonzero version throws before the id fields are consumed, so the rest of the
            // message is left unread.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
        }
    }
}
