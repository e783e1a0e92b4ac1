/*
 * Sends a list of ReplicationSourceInfo as a typed array and receives it back as an ArrayList.
 */
using System.Collections;

using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicationSourceInfoListResponseMessage : INetworkMessage
    {
        public byte Version;

        public IList ReplicationSourceList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Copies the untyped list into a typed array for the serializer. Every element must be
            // a ReplicationSourceInfo or CopyTo fails, and a null list throws.
            ReplicationSourceInfo[] list = new ReplicationSourceInfo[ReplicationSourceList.Count];
            ReplicationSourceList.CopyTo(list, 0);

            ObjectSerialization.SerializeReplicationSourceInfoArray(list, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // The array read back is wrapped in a new ArrayList, so the receiver gets a mutable
            // IList.
            ReplicationSourceList = new ArrayList(
                ObjectSerialization.DeserializeReplicationSourceInfoArray(reader));
        }
    }
}
