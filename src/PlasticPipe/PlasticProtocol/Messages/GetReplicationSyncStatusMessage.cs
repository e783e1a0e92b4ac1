/*
 * Carries local and remote repository info, the remote credentials and a branches filter. Both
 * methods use the same order: version, local info, remote info, credentials, filter. The filter
 * goes through a SerializedSyncObjectManager instance, while the other fields use static helpers.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetReplicationSyncStatusMessage : INetworkMessage
    {
        public byte Version;

        public RepositoryInfo RepInfo;
        public RepositoryInfo RemoteRepInfo;
        public Credentials RemoteAuth;
        public BranchesFilter Filter;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeRepositoryInfo(RepInfo, writer);
            ObjectSerialization.SerializeRepositoryInfo(RemoteRepInfo, writer);
            SerializedSecurityObjectManager.SerializeCredentials(RemoteAuth, writer);
            // Uses the instance field below. Field initializers run during construction, so it is
            // already set when either method is called.
            serializedSyncObjectManager.SerializeBranchesFilter(Filter, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            RemoteRepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            RemoteAuth = SerializedSecurityObjectManager.DeserializeCredentials(reader);
            Filter = serializedSyncObjectManager.DeserializeBranchesFilter(reader);
        }

        /// <summary>
        /// One helper per message. Both Serialize and Deserialize use it for the branches filter.
        /// </summary>
        SerializedSyncObjectManager serializedSyncObjectManager =
            new SerializedSyncObjectManager();
    }
}
