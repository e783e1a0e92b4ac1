/*
 * Wraps a ReplicatedChangesetInfo behind a version byte and lets ReplicatedChangesetInfoSerializer
 * write and read the body.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicatedChangesetInfoResponseMessage : INetworkMessage
    {
        public byte Version;

        public ReplicatedChangesetInfo ChangesetInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Writer comes first in this serializer's argument order.
            ReplicatedChangesetInfoSerializer.Serialize(writer, ChangesetInfo);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            ChangesetInfo = ReplicatedChangesetInfoSerializer.Deserialize(reader);
        }
    }
}
