/*
 * Wraps ReplicatedBranchChangesets behind a version byte and delegates its body to
 * ReplicatedBranchChangesetsSerializer.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicatedBranchChangesetsResponseMessage : INetworkMessage
    {
        public byte Version;

        public ReplicatedBranchChangesets BranchChangesets;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // This serializer takes the writer first, unlike the object-first helpers used in
            // several other messages.
            ReplicatedBranchChangesetsSerializer.Serialize(writer, BranchChangesets);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchChangesets = ReplicatedBranchChangesetsSerializer.Deserialize(
                reader);
        }
    }
}
