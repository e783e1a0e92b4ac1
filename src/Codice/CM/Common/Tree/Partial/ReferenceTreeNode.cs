/*
 * Tree node that stands for a revision by its id and type alone, with no RevisionInfo. Its ItemId
 * is therefore -1, and directory detection uses the stored type.
 */
using System;

namespace Codice.CM.Common.Tree.Partial
{
    [Serializable]
    public class ReferenceTreeNode : TreeNode
    {
        public long RevId { get { return mRevId; } }
        public EnumRevisionType RevType { get { return mType; } }

        /// <summary>
        /// Defaults ItemFSProtection to -1, matching the base field default.
        /// </summary>
        public ReferenceTreeNode(string name, long revId, EnumRevisionType type) :
            this(name, revId, -1, type)
        {
        }

        public ReferenceTreeNode(string name, long revId, int itemFsProt, EnumRevisionType type) :
            base(name, null, itemFsProt)
        {
            mRevId = revId;
            mType = type;
        }

        public static bool IsReference(TreeNode node)
        {
            return node as ReferenceTreeNode != null;
        }

        /// <summary>
        /// The caller must check IsReference first: any other node type makes the as-cast null, and
        /// reading RevId then throws.
        /// </summary>
        public static long GetRevisionId(TreeNode node)
        {
            return (node as ReferenceTreeNode).RevId;
        }

        public static EnumRevisionType GetRevisionType(TreeNode node)
        {
            return (node as ReferenceTreeNode).RevType;
        }

        public override bool IsDirectory()
        {
            return mType == EnumRevisionType.enDirectory;
        }

        long mRevId;
        EnumRevisionType mType;
    }
}
