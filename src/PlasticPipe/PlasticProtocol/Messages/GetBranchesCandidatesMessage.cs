/*
 * Writes a version byte, a repository id, a self-serializing set of branch GUIDs and one more
 * GUID, in that order. It reads them back the same way. The single GUID goes through
 * SerializedObjectManager.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchesCandidatesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public SerializedGuids Branches;
        public System.Guid ExcludedReplicationSource;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // Branches must be non-null when Serialize runs. Its own encoding decides where the
            // following GUID begins.
            Branches.Serialize(writer);
            SerializedObjectManager.SerializeGUID(ExcludedReplicationSource, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // Created with a null argument and filled from the stream. Branches is therefore never
            // null after Deserialize.
            Branches = new SerializedGuids(null);
            Branches.Deserialize(reader);

            // Read last, after the GUID set has consumed its bytes, to mirror the write order.
            ExcludedReplicationSource = SerializedObjectManager.DeserializeGUID(reader);
        }
    }
}
