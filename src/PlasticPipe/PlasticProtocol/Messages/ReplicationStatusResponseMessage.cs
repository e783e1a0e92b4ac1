/*
 * Wraps a ReplicationStatus behind a version byte, with ReplicationStatusSerializer handling the
 * body in both directions.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationStatusResponseMessage : INetworkMessage
    {
        public byte Version;

        public ReplicationStatus ReplicationStatus;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // This helper takes the status first and the writer second.
            ReplicationStatusSerializer.SerializeReplicationStatus(
                ReplicationStatus, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ReplicationStatus =
                ReplicationStatusSerializer.DeserializeReplicationStatus(reader);
        }
    }
}
