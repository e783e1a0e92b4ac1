/*
 * Carries repository info, a branch GUID and replication parameters behind a version byte. The
 * parameters go through ReplicationParametersSerializer, and Deserialize reads the fields back in
 * the same order.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class StartGetPackageMessage : INetworkMessage
    {
        public byte Version;

        public RepositoryInfo RepInfo;
        public Guid Branch;
        public ReplicationParameters ReplicationParameters;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeRepositoryInfo(RepInfo, writer);
            SerializedObjectManager.SerializeGUID(Branch, writer);
            // Written last, so the reader must reach it only after the repository info and GUID.
            ReplicationParametersSerializer.SerializeReplicationParameters(
                ReplicationParameters, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);
            Branch = SerializedObjectManager.DeserializeGUID(reader);
            ReplicationParameters =
                ReplicationParametersSerializer.DeserializeReplicationParameters(reader);
        }
    }
}
