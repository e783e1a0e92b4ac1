/*
 * Reads and writes a ChangedNode tree, and pairs up moved nodes after reading. The stream holds
 * the repository id, a flag for whether check-in data is included, the tree in depth-first
 * pre-order, and the SEID table gathered while writing. Each node starts with a status byte. Xlink
 * nodes use reserved codes 201–203 and carry only the xlink plus optional check-in data; other
 * nodes carry fields, a checked-out flag, optional check-in data, a child count and their
 * children. Reading needs a node creator set through the static SetNodeCreator.
 * MovedReferencesBuilder records moved nodes by item id and links sources to destinations once the
 * whole tree is read.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Serialization
{
    [Serializable]
    public class SerializedTreeChangedNode : SerializationBase
    {
        protected SerializedTreeChangedNode(
            SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// The creator is static and shared by every instance; it must be set before any
        /// Deserialize, which asserts it is not null.
        /// </summary>
        public static void SetNodeCreator(ITreeChangedNodeCreator creator)
        {
            mNodeCreator = creator;
        }

        /// <summary>
        /// bHashCheckInData decides whether check-in data is written for every node. It is also
        /// written to the stream, so the reader follows the same layout.
        /// </summary>
        public SerializedTreeChangedNode(RepId repId, ChangedNode data, bool bHashCheckInData)
        {
            mData = data;
            mRepId = repId;
            mbHashCheckInData = bHashCheckInData;
        }

        public ChangedNode Data
        {
            get { return mData; }
        }

        /// <summary>
        /// Turns off the inherited mbSerializeOnSink flag for this instance.
        /// </summary>
        public void InitializeForMemorySerialization()
        {
            mbSerializeOnSink = false; 
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            // Null data writes nothing at all, not even the repository id; there is no null marker
            // as in SerializedSelectorContent.
            if (mData == null)
                return;

            Hashtable SEIDCache = new Hashtable();

            SerializedObjectManager serializator = new SerializedObjectManager(
                SEIDCache, false, true);

            SerializationHelper serializationHelper = new SerializationHelper();

            SerializedObjectManager.SerializeRepId(mRepId, bw);

            // The flag comes before the tree because the reader needs it to know whether each node
            // carries check-in data.
            bw.WriteBool(mbHashCheckInData);

            SerializeTreeChangedNode(mData, serializator, bw);

            serializationHelper.SerializeSEIDHashtable(SEIDCache, bw);
        }

        void SerializeTreeChangedNode(
            ChangedNode node, SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            // The status byte comes first; the reader uses it alone to decide whether an xlink or
            // a regular node follows.
            writer.WriteByte(GetStatusToSerialize(node));

            // Xlinked nodes are written without fields, checked-out flag or children, so any
            // children they hold are not stored.
            if (node.Xlinked)
            {
                SerializedObjectManager.SerializeXlink(node.Xlink, writer);
                if (mbHashCheckInData)
                    SerializeCheckinData(node.CheckinData, writer);
                return;
            }

            SerializedTreeNode.SerializeFields(node, serializator, writer);

            writer.WriteBool(node.CheckedOut);

            if (mbHashCheckInData)
                SerializeCheckinData(node.CheckinData, writer);

            // The reader loops this many times, reading one child subtree each time, so the count
            // must match the number of children enumerated below.
            uint childCount = (uint)node.ChildrenCount;

            writer.WriteUInt32(childCount);

            if (childCount == 0)
                return;

            foreach (ChangedNode child in node.Children)
            {
                SerializeTreeChangedNode(child, serializator, writer);
            }
        }

        void SerializeCheckinData(
            CheckinItemData ciData, PlasticBinaryWriter writer)
        {
            // Null check-in data is written as just the sentinel in place of NewId. The reader
            // maps NewId -5 back to null, so that NewId value is reserved.
            if (ciData == null)
            {
                writer.WriteInt64(NEW_ID_FOR_NULL_CHECKIN_DATA);
                return;
            }

            writer.WriteInt64(ciData.NewId);
            writer.WriteString(ciData.Hash);
            writer.WriteInt64(ciData.Size);
            writer.WriteInt32(ciData.ItemFSProtection);
            writer.WriteInt16((short) ciData.Type);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // The creator assertion runs before the null-reader check, so it holds even when no
            // data is read.
            CmAssert.AssertTrue(mNodeCreator != null);

            if (br == null)
            {
                mData = null;
                return;
            }

            int start = Environment.TickCount;

            Hashtable SEIDCache = new Hashtable();

            SerializedObjectManager serializator =
                new SerializedObjectManager(SEIDCache, false, true);

            SerializationHelper serializationHelper =
                new SerializationHelper();

            MovedReferencesBuilder movedRefsBuilder = 
                new MovedReferencesBuilder();

            mRepId = SerializedObjectManager.DeserializeRepId(br);
            mbHashCheckInData = br.ReadBoolean();

            // The whole tree must be read before ResolveMoveReferences, because the source and
            // destination of a move can appear in either order.
            mData = DeserializeTreeChangedNode(br, serializator, movedRefsBuilder);

            movedRefsBuilder.ResolveMoveReferences();

            // The SEID table follows the tree in the stream, so owner fields can only be resolved
            // after the tree is built.
            SEID[] seids = serializationHelper.DeserializeSEIDArray(br);

            SerializedTreeNode.ResolveFieldDependencies(
                mData, seids, mRepId, serializationHelper);

            mLog.InfoFormat("Time deserializing TreeChangedNode package {0} ms",
                Environment.TickCount - start);
        }

        ChangedNode DeserializeTreeChangedNode(
            PlasticBinaryReader reader, SerializedObjectManager serializator, 
            MovedReferencesBuilder movedRefsBuilder)
        {
            ChangedNode node = null;
            bool bXlink;

            byte bstatus = reader.ReadByte();
            TreeNodeStatus status = GetSerializedStatus(
                bstatus, out bXlink);

            if (bXlink)
            {
                Xlink xlink = SerializedObjectManager.DeserializeXlink(reader);
                // Xlink nodes are named after the xlink and get no revision info; their fields
                // were never written.
                ChangedNode xlinkNode = mNodeCreator.CreateTreeChangedNode(
                    xlink.Name, null, status);
                xlinkNode.Xlink = xlink;

                if (mbHashCheckInData)
                    xlinkNode.CheckinData = DeserializeCheckinItemData(reader);

                return xlinkNode;
            }

            string name = reader.ReadString();
            int protection = reader.ReadInt32();

            RevisionInfo revInfo = serializator.DeserializeRevisionInfo(reader);

            // Moved sources and destinations are built by the creator's moved-node factory; every
            // other status uses the plain factory.
            if (status == TreeNodeStatus.MovedSrc ||
                status == TreeNodeStatus.MovedDst)
                node = mNodeCreator.CreateTreeMovedNode(name, revInfo, status);
            else
                node = mNodeCreator.CreateTreeChangedNode(name, revInfo, status);

            node.ItemFSProtection = protection;

            // The node is registered by its item id so it can be paired with its move counterpart
            // once the whole tree is read.
            movedRefsBuilder.CheckChangedNode(node);

            node.CheckedOut = reader.ReadBoolean();

            if (mbHashCheckInData)
                node.CheckinData = DeserializeCheckinItemData(reader);

            uint childCount = reader.ReadUInt32();

            // Children are appended in stream order, matching the order they were enumerated when
            // written.
            for (int i = 0; i < childCount; i++)
            {
                node.AddChildWithoutChecks(DeserializeTreeChangedNode(
                    reader, serializator, movedRefsBuilder));
            }

            return node;
        }

        CheckinItemData DeserializeCheckinItemData(PlasticBinaryReader reader)
        {
            long newId = reader.ReadInt64();

            // The sentinel means only the Int64 was written, so no further check-in fields are
            // read.
            if (newId == NEW_ID_FOR_NULL_CHECKIN_DATA)
                return null;

            CheckinItemData ciData = new CheckinItemData();

            ciData.NewId = newId;
            ciData.Hash = reader.ReadString();
            ciData.Size = reader.ReadInt64();
            ciData.ItemFSProtection = reader.ReadInt32();
            ciData.Type = (EnumRevisionType)reader.ReadInt16();
            return ciData;
        }

        /// <summary>
        /// These codes mark xlink nodes in the status byte. They must not clash with any
        /// TreeNodeStatus value, because GetSerializedStatus treats every defined status byte as a
        /// regular node.
        /// </summary>
        enum TreeSerializedNodeStatus : byte
        {
            NormalXlink = 201,
            AddedXlink = 202,
            DeletedXlink = 203,
        }

        /// <summary>
        /// Nodes without an xlink write their status as a byte. With an xlink, Normal, Added and
        /// Deleted map to 201, 202 and 203, and any other status throws NotImplementedException.
        /// </summary>
        byte GetStatusToSerialize(ChangedNode node)
        {
            if (node.Xlink == null)
                return (byte)node.Status;

            switch (node.Status)
            {
                case TreeNodeStatus.Normal:
                    return (byte) TreeSerializedNodeStatus.NormalXlink;
                case TreeNodeStatus.Added:
                    return (byte)TreeSerializedNodeStatus.AddedXlink;
                case TreeNodeStatus.Deleted:
                    return (byte) TreeSerializedNodeStatus.DeletedXlink;
                default:
                    throw new NotImplementedException(
                        string.Format("The status {0} is not supported for xlinks",
                        node.Status.ToString()));
            }
        }

        TreeNodeStatus GetSerializedStatus(byte bstatus, out bool bXlink)
        {
            // A byte defined in TreeNodeStatus means a regular node. Otherwise, for example, 202
            // decodes as AddedXlink, giving Added with bXlink true. An unknown byte such as 150
            // throws NotImplementedException.
            bool isStatus = Enum.IsDefined(typeof(TreeNodeStatus), bstatus);
            if (isStatus)
            {
                bXlink = false;
                return (TreeNodeStatus)bstatus;
            }

            TreeSerializedNodeStatus xlinkStatus = (TreeSerializedNodeStatus)bstatus;
            bXlink = true;
            switch (xlinkStatus)
            {
                case TreeSerializedNodeStatus.NormalXlink:
                    return TreeNodeStatus.Normal;
                case TreeSerializedNodeStatus.AddedXlink:
                    return TreeNodeStatus.Added;
                case TreeSerializedNodeStatus.DeletedXlink:
                    return TreeNodeStatus.Deleted;
                default:
                    throw new NotImplementedException(
                        string.Format("The status {0} is not supported for xlinks",
                        xlinkStatus.ToString()));
            }
        }

        /// <summary>
        /// Reserved NewId that stands for null check-in data in the stream.
        /// </summary>
        const long NEW_ID_FOR_NULL_CHECKIN_DATA = -5;

        ChangedNode mData;
        RepId mRepId;
        bool mbHashCheckInData;

        /// <summary>
        /// Set only through SetNodeCreator and shared by all instances.
        /// </summary>
        static ITreeChangedNodeCreator mNodeCreator = null;

        public interface ITreeChangedNodeCreator
        {
            ChangedNode CreateTreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status);
            ChangedNode CreateTreeMovedNode(string name, RevisionInfo revInfo, TreeNodeStatus status);
        }
    }

    /// <summary>
    /// Collects moved nodes during a tree read, keyed by item id, then links each moved source with
    /// the destination that has the same item id.
    /// </summary>
    public class MovedReferencesBuilder
    {
        public interface IMovedNode
        {
            void SetMoveReference(IMovedNode reference);
        }

        public void CheckChangedNode(ChangedNode node)
        {
            // Only moved nodes are recorded; a later node with the same item id replaces an
            // earlier one in the same table.
            if (!node.Moved)
                return;

            if (node.MovedSrc)
                mMovedSrcNodes[node.RevInfo.ItemId] = node;

            if (node.MovedDst)
                mMovedDstNodes[node.RevInfo.ItemId] = node;
        }

        public void ResolveMoveReferences()
        {
            // The Hashtable indexer returns null for a missing key. A source without a
            // destination, or either node not implementing IMovedNode, is skipped; matched pairs
            // get references in both directions.
            foreach (DictionaryEntry entry in mMovedSrcNodes)
            {
                IMovedNode src = mMovedSrcNodes[entry.Key] as IMovedNode;
                IMovedNode dst = mMovedDstNodes[entry.Key] as IMovedNode;

                if (src == null || dst == null)
                {
                    continue;
                }

                src.SetMoveReference(dst);
                dst.SetMoveReference(src);
            }
        }

        /// <summary>
        /// Keyed by RevInfo.ItemId, so a moved node must have revision info when it is recorded.
        /// </summary>
        Hashtable mMovedSrcNodes = new Hashtable();
        Hashtable mMovedDstNodes = new Hashtable();
    }
}
