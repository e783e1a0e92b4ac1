/*
 * Serializes a tree of TreeNodes together with a repository id. The stream holds an Int16 marker
 * (-1 for no tree, 0 otherwise), the RepId, the nodes in depth-first preorder, and a SEID table
 * filled while revision infos are written. Node kinds are not stored as a separate field: xlink
 * and reference nodes get a name prefix, and the reader uses that prefix to decide which extra
 * fields follow. After reading, a recursive pass resolves each revision's Owner against the SEID
 * table and stamps the RepId onto every revision.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;

using Codice.CM.Common.Tree;

using Codice.Utils;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Common.Serialization
{
    [Serializable()]
    public class SerializedTreeNode : SerializationBase
    {
        /// <summary>
        /// Kind of node as seen when writing; it is encoded only through the name prefix and never
        /// written as a value.
        /// </summary>
        enum TreeNodeType
        {
            Normal,
            Xlink,
            Reference
        };

        public Codice.CM.Common.Tree.TreeNode Data { get { return mData; } }

        public RepId RepId { get { return mRepId; } }

        protected SerializedTreeNode(
           SerializationInfo info,
           StreamingContext context) : base(info, context)
        {
        }

        public SerializedTreeNode(Codice.CM.Common.RepId repId, Codice.CM.Common.Tree.TreeNode data)
        {
            mData = data;
            mRepId = repId;
        }

        public void InitializeForAgregation()
        {
            mbSerializeOnSink = false;
        }

        public override void Serialize(PlasticBinaryWriter bw)
        {
            if (mData == null)
            {
                bw.WriteInt16(-1);
                return;
            }

            bw.WriteInt16(0);

            Hashtable seidhashtable = new Hashtable();
            SerializedObjectManager serializator = new SerializedObjectManager(
                                                      seidhashtable, false, true);
            SerializationHelper mSerializationHelper = 
                new SerializationHelper();

            SerializedObjectManager.SerializeRepId(mRepId, bw);

            SerializeTreeNode(mData, serializator, bw);

            mSerializationHelper.SerializeSEIDHashtable(
                                   seidhashtable, bw);
        }

        /// <summary>
        /// Each node is written as: name, Int32 fs protection, revision info, then an Int64 rev id
        /// and a type byte for a reference node or the xlink for an xlink node, and finally a
        /// UInt32 child count followed by each child written recursively. DeserializeTreeNode and
        /// InstanceTreeNode read them in the same order.
        /// </summary>
        internal static void SerializeTreeNode(Codice.CM.Common.Tree.TreeNode node,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            TreeNodeType nodeType = GetNodeType(node);

            SerializeFields(node, nodeType, serializator, writer);

            if (nodeType == TreeNodeType.Reference)
            {
                writer.WriteInt64(((ReferenceTreeNode)node).RevId);
                writer.WriteByte((byte)((ReferenceTreeNode)node).RevType);
            }

            if (nodeType == TreeNodeType.Xlink)
                SerializedObjectManager.SerializeXlink(
                    XlinkTreeNode.GetXlink(node), writer);

            uint childrenCount = (uint)node.ChildrenCount;
            writer.WriteUInt32(childrenCount);

            if (childrenCount == 0)
                return;

            foreach (Codice.CM.Common.Tree.TreeNode child in node.Children)
                SerializeTreeNode(
                    child, serializator, writer);
        }

        /// <summary>
        /// Writes the name without any kind prefix, unlike the overload that takes a TreeNodeType,
        /// and turns a null or empty name into an empty string.
        /// </summary>
        internal static void SerializeFields(Codice.CM.Common.Tree.TreeNode node,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            string name = (string.IsNullOrEmpty(node.Name)) ? string.Empty : node.Name;

            SerializeFields(name, node.RevInfo, node.ItemFSProtection, serializator, writer);
        }

        static void SerializeFields(Codice.CM.Common.Tree.TreeNode node, TreeNodeType type,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            string name = node.Name;

            if (name == null)
                name = string.Empty;

            // For example, an xlink node named src is written as XLINK_PREFFIX followed by src,
            // and GetCleanName strips exactly that prefix length when reading.
            if (type == TreeNodeType.Xlink)
            name = AppendPreffix(name, XLINK_PREFFIX);

            if (type == TreeNodeType.Reference)
            name = AppendPreffix(name, REF_PREFFIX);

            SerializeFields(name, node.RevInfo, node.ItemFSProtection, serializator, writer);
        }

        static void SerializeFields(string name, RevisionInfo revInfo, int itemFSprotection,
            SerializedObjectManager serializator,
            PlasticBinaryWriter writer)
        {
            writer.WriteString(name);

            writer.WriteInt32(itemFSprotection);

            serializator.SerializeRevisionInfo(revInfo, writer);
        }

        public override void Deserialize(PlasticBinaryReader br)
        {
            // The marker is read only when a reader exists; a marker of -1 or a null reader leaves
            // Data null.
            if (br == null || br.ReadInt16() == -1)
            {
                mData = null;
                return;
            }

            int tick = System.Environment.TickCount;

            Hashtable seidhashtable = new Hashtable();
            SerializedObjectManager serializator = new SerializedObjectManager(
                                                      seidhashtable, false, true);
            SerializationHelper mSerializationHelper = 
                new SerializationHelper();

            mRepId = SerializedObjectManager.DeserializeRepId(br);

            mData = DeserializeTreeNode(br, serializator);

            // The SEID table follows the whole tree, so owners can only be resolved after the tree
            // is built.
            SEID[] seids = mSerializationHelper.DeserializeSEIDArray(br);

            ResolveFieldDependencies(mData, seids, mRepId,
                mSerializationHelper);

            mLog.InfoFormat(
                "Time deserializing TreeNode package {0} ms",
                    System.Environment.TickCount - tick);
        }

        /// <summary>
        /// Walks the tree recursively. A node without RevInfo is skipped for resolution, but its
        /// children are still visited.
        /// </summary>
        internal static void ResolveFieldDependencies(Codice.CM.Common.Tree.TreeNode node,
            SEID[] seids,
            RepId repId,
            SerializationHelper serializatorHelper)
        {
            if (node.RevInfo != null)
            {
                node.RevInfo.Owner = serializatorHelper.ResolveSEIDField(
                    node.RevInfo.Owner, seids);

                node.RevInfo.RepId = repId;
            }

            if (!node.HasChildren)
                return;

            foreach (Codice.CM.Common.Tree.TreeNode child in node.Children)
            {
                ResolveFieldDependencies(
                    child, seids, repId, serializatorHelper);
            }
        }

        internal static Codice.CM.Common.Tree.TreeNode DeserializeTreeNode(
            PlasticBinaryReader reader,
            SerializedObjectManager serializator)
        {
            string name = reader.ReadString();

            int itemfsprot = reader.ReadInt32();


            RevisionInfo revInfo = serializator.DeserializeRevisionInfo(reader);

            // InstanceTreeNode may read more fields (reference data or an xlink) before the child
            // count, so it must run before the ReadUInt32 below.
            Codice.CM.Common.Tree.TreeNode node = InstanceTreeNode(
                                                          reader, name, revInfo, itemfsprot);

            // Children are appended in stream order, so the written order is kept.
            uint childrenCount = reader.ReadUInt32();
            for (int i = 0; i < childrenCount; i++)
            {
                Codice.CM.Common.Tree.TreeNode child = DeserializeTreeNode(
                    reader, serializator);
                node.AddChildWithoutChecks(child);
            }

            return node;
        }

        static Codice.CM.Common.Tree.TreeNode InstanceTreeNode(
            PlasticBinaryReader reader, string name, RevisionInfo revInfo, int itemfsprot)
        {
            // The reference prefix is checked first, and a reference node is built from the rev id
            // and type that follow the revision info.
            if (IsRefNode(name))
            {
                name = GetCleanName(name, REF_PREFFIX);

                long revId = reader.ReadInt64();
                EnumRevisionType revType = (EnumRevisionType)reader.ReadByte();

                return new ReferenceTreeNode(name, revId, itemfsprot, revType);
            }

            Codice.CM.Common.Tree.TreeNode result =
                new Codice.CM.Common.Tree.TreeNode(name, revInfo, itemfsprot);

            // A name with neither prefix gives a plain TreeNode, and nothing else is read for it.
            if (!IsXlinkNode(name))
                return result;

            result.Name = GetCleanName(name, XLINK_PREFFIX);

            Codice.CM.Common.Tree.Xlink xlink = SerializedObjectManager.DeserializeXlink(reader);

            return new Codice.CM.Common.Tree.XlinkTreeNode(result, xlink);
        }

        /// <summary>
        /// The xlink check runs before the reference check, so a node that passes both is written
        /// as an xlink.
        /// </summary>
        static TreeNodeType GetNodeType(Codice.CM.Common.Tree.TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return TreeNodeType.Xlink;

            if (ReferenceTreeNode.IsReference(node))
                return TreeNodeType.Reference;

            return TreeNodeType.Normal;
        }

        static bool IsXlinkNode(string name)
        {
            return name.StartsWith(XLINK_PREFFIX);
        }

        static bool IsRefNode(string name)
        {
            return name.StartsWith(REF_PREFFIX);
        }

        static bool IsSpecialNode(string name)
        {
            return !(name.IndexOf(SPECIAL_NODE_KEY) == -1);
        }

        /// <summary>
        /// Drops the first preffix.Length characters; callers test for the prefix first.
        /// </summary>
        static string GetCleanName(string name, string preffix)
        {
            return name.Substring(preffix.Length);
        }

        static string AppendPreffix(string name, string preffix)
        {
            return preffix + name;
        }

        /// <summary>
        /// Both prefixes end with SPECIAL_NODE_KEY, which IsSpecialNode looks for anywhere in a
        /// name.
        /// </summary>
        const string SPECIAL_NODE_KEY = @"\:/";
        const string XLINK_PREFFIX = @"xlink\:/";
        const string REF_PREFFIX = @"ref\:/";

        Codice.CM.Common.Tree.TreeNode mData;
        RepId mRepId;
    }
}
