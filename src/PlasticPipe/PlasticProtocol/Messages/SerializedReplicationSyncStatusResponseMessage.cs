/*
 * Wraps a SerializedReplicationSyncStatus behind a version byte, and the object serializes its own
 * body.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedReplicationSyncStatusResponseMessage : INetworkMessage
    {
        public byte Version;

        public SerializedReplicationSyncStatus ReplicationSyncStatus;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Needs a non-null ReplicationSyncStatus, since it is called directly.
            ReplicationSyncStatus.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ReplicationSyncStatus = new SerializedReplicationSyncStatus(null);
            ReplicationSyncStatus.Deserialize(reader);
        }
    }
}
