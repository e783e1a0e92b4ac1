/*
 * Carries a source repository id, a source branch GUID, destination repository info and
 * destination credentials, written in that order after the version byte. Deserialize follows the
 * same order, so a field added to one method must be added at the same position in the other.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetPendingChangesetsMessage : INetworkMessage
    {
        public byte Version;

        public RepId SrcRepId;
        public Guid SrcBranch;
        public RepositoryInfo DstRepInfo;
        public SerializedCredentials DstAuth;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(SrcRepId, writer);
            SerializedObjectManager.SerializeGUID(SrcBranch, writer);
            ObjectSerialization.SerializeRepositoryInfo(DstRepInfo, writer);
            // DstAuth must be set before Serialize; a null here throws NullReferenceException.
            DstAuth.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            SrcRepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcBranch = SerializedObjectManager.DeserializeGUID(reader);
            DstRepInfo = ObjectSerialization.DeserializeRepositoryInfo(reader);

            // The credentials object is built empty from a null argument and then filled in place
            // from the stream, since it reads itself.
            DstAuth = new SerializedCredentials(null);
            DstAuth.Deserialize(reader);
        }
    }
}
