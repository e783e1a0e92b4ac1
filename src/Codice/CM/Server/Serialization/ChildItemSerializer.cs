/*
 * Writes one directory child to a binary stream and reads it back in three shapes: a ChildItem, a
 * TreeNode, or a bare revision id and name pair. Each record starts with a status byte of flags
 * built by GetStatus. That byte decides whether a protection int32 follows, and whether the rest
 * is an xlink payload or a revision id plus a name. WriteChild and the three readers test the
 * flags in the same order, so any change to the layout must be made in all four.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Serialization
{
    public class ChildItemSerializer
        : BaseChildItemSerializer
    {
        /// <summary>
        /// Layout written: the status byte, then the int32 protection only when the flags call for
        /// it, then either the xlink payload or an int64 revision id followed by the name.
        /// </summary>
        public void WriteChild(
            PlasticBinaryWriter writer,
            ChildItem child)
        {
            ChidrenSerializeStatus childStatus = GetStatus(child);

            writer.WriteByte((byte)childStatus);

            if (HasFSProtection(childStatus))
            {
                writer.WriteInt32(child.ItemFSProtection);
            }

            if (IsXlinked(childStatus))
            {
                // Xlinked children end here. The xlink payload carries the name, so neither a
                // revision id nor a separate name is written.
                ChildItemXlinkSerializer.SerializeXlink(
                    ChildXlink.GetXlink(child), writer);
                return;
            }

            writer.WriteInt64(child.FileRevisionId);
            writer.WriteString(child.Name);
        }

        public ChildItem ReadChildAsChildItem(PlasticBinaryReader reader)
        {
            ChidrenSerializeStatus childStatus = (ChidrenSerializeStatus)
                reader.ReadByte();

            // ChildXlink is chosen as the concrete type when the xlink flag is set, so the cast
            // further down succeeds.
            ChildItem child = InstanceChild(childStatus);

            child.IsDirectory = IsDirectory(childStatus);

            if (HasFSProtection(childStatus))
            {
                child.ItemFSProtection = reader.ReadInt32();
            }
            else
            {
                // -1 is the value that GetStatus marks with NoFsProtection on write, so a child
                // written without protection comes back with the same value.
                child.ItemFSProtection = -1;
            }

            if (IsXlinked(childStatus))
            {
                Xlink xlink = ChildItemXlinkSerializer.DeserializeXlink(reader);
                // The name comes from the xlink because no separate name was written for xlinked
                // children.
                child.Name = xlink.Name;
                ((ChildXlink)child).Xlink = xlink;
                return child;
            }

            child.FileRevisionId = reader.ReadInt64();
            child.Name = reader.ReadString();

            return child;
        }

        /// <summary>
        /// Follows the same stream layout as ReadChildAsChildItem but builds a TreeNode; protection
        /// stays -1 when it is absent.
        /// </summary>
        public TreeNode ReadChildAsTreeNode(PlasticBinaryReader reader)
        {
            ChidrenSerializeStatus childStatus = (ChidrenSerializeStatus)reader.ReadByte();

            int itemFSProtection = -1;

            if (HasFSProtection(childStatus))
            {
                itemFSProtection = reader.ReadInt32();
            }

            if (IsXlinked(childStatus))
            {
                Xlink xlink = ChildItemXlinkSerializer.DeserializeXlink(reader);

                // The xlink node gets no RevisionInfo, only the name and the protection, and is
                // then wrapped together with the xlink.
                TreeNode newTn = new TreeNode(xlink.Name, null, itemFSProtection);

                return new XlinkTreeNode(newTn, xlink);
            }

            long revId = reader.ReadInt64();
            string name = reader.ReadString();

            return InstanceTreeNode(name, revId, itemFSProtection, childStatus);
        }

        /// <summary>
        /// Keeps only the revision id and the name, but still consumes the protection and xlink
        /// bytes, so the reader ends at the start of the next record.
        /// </summary>
        public ChildNameRevId ReadAsChildNameRevId(PlasticBinaryReader reader)
        {
            ChildNameRevId uc = new ChildNameRevId();

            ChidrenSerializeStatus childStatus = (ChidrenSerializeStatus)reader.ReadByte();

            if (HasFSProtection(childStatus))
            {
                reader.ReadInt32();
            }

            if (IsXlinked(childStatus))
            {
                ChildItemXlinkSerializer.DeserializeXlink(reader);
                // For an xlinked child the returned object keeps its default values, because the
                // record holds no revision id or name of its own.
                return uc;
            }

            uc.RevId = reader.ReadInt64();
            uc.Name = reader.ReadString();

            return uc;
        }

        /// <summary>
        /// The stream records only whether the child is a directory, so every non-directory child
        /// gets enTextFile as its revision type.
        /// </summary>
        TreeNode InstanceTreeNode(
            string name,
            long revId,
            int itemFSProtection,
            ChidrenSerializeStatus childStatus)
        {
            RevisionInfo rev = new RevisionInfo();

            rev.Id = revId;

            if (IsDirectory(childStatus))
            {
                rev.Type = EnumRevisionType.enDirectory;
            }
            else
            {
                rev.Type = EnumRevisionType.enTextFile;
            }

            return new TreeNode(name, rev, itemFSProtection);
        }

        ChildItem InstanceChild(ChidrenSerializeStatus childStatus)
        {

            if (IsXlinked(childStatus))
                return new ChildXlink();

            return new ChildItem();
        }

        /// <summary>
        /// Builds WriteChild's flag byte by OR-ing independent bits. For example, a directory with
        /// protection -1 that is not an xlink yields IsDirectory | NoFsProtection.
        /// </summary>
        ChidrenSerializeStatus GetStatus(ChildItem child)
        {
            ChidrenSerializeStatus result = ChidrenSerializeStatus.None;

            if (child.IsDirectory)
            {
                result |= ChidrenSerializeStatus.IsDirectory;
            }

            if (child.ItemFSProtection == -1)
            {
                result |= ChidrenSerializeStatus.NoFsProtection;
            }

            // It is under an independent condition because is used by the boolean function 'ChildXlink.IsChildXlinkInfo()'.
            if (ChildXlink.IsChildXlinkInfo(child))
            {
                result |= ChidrenSerializeStatus.Xlinked;
            }

            return result;
        }
    }
}
