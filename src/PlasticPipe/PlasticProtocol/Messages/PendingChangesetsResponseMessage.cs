/*
 * Wraps a PendingChangesets value behind a version byte and hands its body to
 * PendingChangesetsSerializer in both directions.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization.ReplicationHandlerMessagesSerialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class PendingChangesetsResponseMessage : INetworkMessage
    {
        public byte Version;

        public PendingChangesets PendingChangesets;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            PendingChangesetsSerializer.Serialize(PendingChangesets, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            PendingChangesets = PendingChangesetsSerializer.Deserialize(reader);
        }
    }
}
