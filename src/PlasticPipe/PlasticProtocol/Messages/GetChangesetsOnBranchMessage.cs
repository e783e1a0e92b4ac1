/*
 * Writes a version byte, a repository id and one GUID, then reads them back in the same order. Any
 * version but 0 is rejected on read.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetsOnBranchMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public System.Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Goes through SerializedObjectManager on both sides, so the write encoding matches
            // DeserializeGUID.
            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
