/*
 * Writes a version byte, a repository id and a 64-bit marker id, then reads them back in that
 * order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetMarkerInfoMessage : INetworkMessage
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
            // Only version 0 passes. Any other byte throws before the repository id is read,
            // leaving the rest of the stream untouched.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            MarkerId = reader.ReadInt64();
        }
    }
}
