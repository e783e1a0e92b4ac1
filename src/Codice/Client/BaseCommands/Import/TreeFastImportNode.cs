/*
 * Exposes TreeNode's protected static helpers through a subclass with a private constructor:
 * SetChildren and ReplaceChildByItemId forward to ProtectedSetChildren and
 * ProtectedReplaceChildByItemId, so ServerTree and TreeLoader can rearrange the children of any
 * TreeNode.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    internal class TreeFastImportNode : TreeNode
    {
        private TreeFastImportNode(string name, RevisionInfo revInfo)
            : base(name, revInfo)
        {
        }

        internal static void SetChildren(TreeNode instance, TreeNode node, bool bCloneList)
        {
            ProtectedSetChildren(instance, node, bCloneList);
        }

        public static void ReplaceChildByItemId(TreeNode instance, TreeNode newNode, object itemId)
        {
            ProtectedReplaceChildByItemId(instance, newNode, itemId);
        }
    }
}
