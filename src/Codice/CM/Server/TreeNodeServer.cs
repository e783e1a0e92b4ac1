/*
 * Makes TreeNode's protected static child-editing helpers callable from other server code by
 * wrapping each one in a public static method on a subclass. The private constructor means no
 * instance is ever created.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    // You can't call those methods without inheriting the class.
    public class TreeNodeServer : TreeNode
    {
        TreeNodeServer(string name, RevisionInfo revInfo)
            : base(name, revInfo)
        {
        }

        public static void SetChildren(TreeNode instance, TreeNode node, bool bCloneList)
        {
            TreeNode.ProtectedSetChildren(instance, node, bCloneList);
        }

        public static void SetChildren(TreeNode node, List<TreeNode> children)
        {
            TreeNode.ProtectedSetChildren(node, children);
        }

        public static void ReplaceChildByItemId(
            TreeNode instance, TreeNode newNode, object itemId)
        {
            TreeNode.ProtectedReplaceChildByItemId(instance, newNode, itemId);
        }

        public static void ReplaceChildByReference(
            TreeNode instance, TreeNode newChild, TreeNode oldChild)
        {
            TreeNode.ProtectedReplaceChildByReference(instance, newChild, oldChild);
        }

        public static List<TreeNode> GetRawChildrenList(TreeNode node)
        {
            // Returns whatever object Children exposes, cast with "as", so the result is null when
            // it is not a List<TreeNode>.
            return node.Children as List<TreeNode>;
        }

        public static void UpdateChild(TreeNode instance, TreeNode newChild, int childIndex)
        {
            TreeNode.ProtectedUpdateChild(instance, newChild, childIndex);
        }
    }
}
