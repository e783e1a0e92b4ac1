/*
 * Extends the changeset diff request with two optional changed-tree snapshots. After the version,
 * the repository id, both changeset ids and the one-byte flags, each tree is preceded by a boolean
 * presence marker and written only when that marker is true. Deserialize reads the same markers
 * and builds a fresh node for each tree that is present.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DiffWithChangesMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long SrcCsetId;
        public long DstCsetId;
        public SerializedTreeChangedNode SrcChangedTree;
        public SerializedTreeChangedNode DstChangedTree;
        public DiffModifiers Flags;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(SrcCsetId);
            writer.WriteInt64(DstCsetId);
            writer.WriteByte((byte)Flags);

            // A tree counts as present only when both the node and its Data are non-null. For
            // example, a source node with null Data writes false and no tree bytes, and
            // Deserialize then leaves SrcChangedTree unset.
            bool bSrc = SrcChangedTree != null && SrcChangedTree.Data != null;
            writer.WriteBool(bSrc);

            if (bSrc)
                SrcChangedTree.Serialize(writer);

            bool bDst = DstChangedTree != null && DstChangedTree.Data != null;
            writer.WriteBool(bDst);

            if (!bDst)
                return;

            DstChangedTree.Serialize(writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            Flags = (DiffModifiers)reader.ReadByte();

            if (reader.ReadBoolean())
            {
                SerializedTreeChangedNode srcTree = new SerializedTreeChangedNode(RepId.Invalid, null, false);
                srcTree.Deserialize(reader);
                SrcChangedTree = srcTree;
            }

            // When the destination marker is false, the method returns and DstChangedTree keeps
            // whatever value it already had.
            if (!reader.ReadBoolean())
                return;

            SerializedTreeChangedNode dstTree = new SerializedTreeChangedNode(RepId.Invalid, null, false);
            dstTree.Deserialize(reader);
            DstChangedTree = dstTree;
        }
    }
}
