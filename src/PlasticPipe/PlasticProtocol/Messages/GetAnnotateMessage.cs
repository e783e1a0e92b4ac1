/*
 * Builds annotate requests: one for a single revision, and two that ask for an annotate graph
 * scoped to a branch difference or a changeset difference. Each writes a version byte first and
 * reads its fields back in write order. The two graph messages default Version to 1 and read it
 * through the version-one check, while GetAnnotateMessage uses the version-zero check.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetAnnotateMessage : INetworkMessage
    {
        public byte Version;

        public RevisionInfo RevisionInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleRevisionInfo(RevisionInfo, writer);

            // CheckedOut is sent as its own trailing boolean after the revision info block.
            // Deserialize can read it only after DeserializeSingleRevisionInfo has built the
            // object it is set on.
            writer.WriteBool(RevisionInfo.CheckedOut);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RevisionInfo = ObjectSerialization.DeserializeSingleRevisionInfo(reader);

            RevisionInfo.CheckedOut = reader.ReadBoolean();
        }
    }

    public class GetAnnotateGraphForBranchDifferencesMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1 so a newly built message matches the version-one check its Deserialize
        /// applies when reading.
        /// </summary>
        public byte Version = 1;

        public Codice.CM.Common.RepId RepId;

        public long BranchId;
        public long ItemId;
        public long RevId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(
                RepId, writer);
            // Branch, item and revision ids follow the repository id as three 64-bit values, in
            // this order.
            writer.WriteInt64(BranchId);
            writer.WriteInt64(ItemId);
            writer.WriteInt64(RevId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.
                DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            ItemId = reader.ReadInt64();
            RevId = reader.ReadInt64();
        }
    }

    public class GetAnnotateGraphForChangesetDifferencesMessage : INetworkMessage
    {
        public byte Version = 1;

        public Codice.CM.Common.RepId RepId;

        public long CsetId;
        public long ItemId;
        public long RevId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            Codice.CM.Common.Serialization.SerializedObjectManager.
                SerializeRepId(RepId, writer);
            // Same layout as the branch message, with the changeset id in place of the branch id.
            writer.WriteInt64(CsetId);
            writer.WriteInt64(ItemId);
            writer.WriteInt64(RevId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionOne(reader);

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.
                DeserializeRepId(reader);
            CsetId = reader.ReadInt64();
            ItemId = reader.ReadInt64();
            RevId = reader.ReadInt64();
        }
    }
}
