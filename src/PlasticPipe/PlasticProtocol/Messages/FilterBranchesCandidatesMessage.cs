/*
 * Sends a version byte and a repository id, followed by a branch-candidates object that writes and
 * reads its own fields. That object's Serialize and Deserialize define the rest of the layout.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class FilterBranchesCandidatesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public SerializedBranchesCandidates BranchesCandidates;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // BranchesCandidates must be set before Serialize runs. A null field throws here.
            BranchesCandidates.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // Built with a null argument and then filled from the stream, so the field is non-null
            // after Deserialize.
            BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }
    }
}
