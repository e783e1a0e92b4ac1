/*
 * Carries a changeset id and a branch id for one repository after the version byte, both as signed
 * 64-bit values with the changeset first. Deserialize reads them in that order, so swapping the
 * two writes or the two reads would put the changeset id into BranchId on the receiving side.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class MoveChangesetMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ChangesetId;
        public long BranchId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ChangesetId);
            writer.WriteInt64(BranchId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ChangesetId = reader.ReadInt64();
            BranchId = reader.ReadInt64();
        }
    }
}
