/*
 * Carries a repository id and a branches filter after the version byte. The filter goes through an
 * instance-level SerializedSyncObjectManager, while the repository id uses static
 * SerializedObjectManager calls.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetBranchesHeadsMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public BranchesFilter Filter;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The same manager field serves both directions, so the filter's write and read
            // encodings come from one object.
            serializedSyncObjectManager.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            Filter = serializedSyncObjectManager.DeserializeBranchesFilter(reader);
        }

        /// <summary>
        /// Each message instance creates its own manager when constructed. The manager is ready
        /// before either Serialize or Deserialize is called.
        /// </summary>
        SerializedSyncObjectManager serializedSyncObjectManager =
            new SerializedSyncObjectManager();
    }
}
