/*
 * Clones the chain of tree nodes from a requested node up to the nearest ancestor already cloned.
 * Each clone is attached under its cloned parent, so one call gives a path of copies that can be
 * edited without touching the original tree. The caller supplies a map from each item id to its
 * original parent, and a null parent stops the upward walk. Clones are cached by item id, so later
 * calls reuse copies made by earlier ones.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public class TreeNodeCloner
    {
        public TreeNodeCloner(
            Dictionary<object, TreeNode> originalParentsByItemId)
        {
            mOriginalParentsByItemId = originalParentsByItemId;
        }

        public TreeNode GetClonedNode(TreeNode node)
        {
            TreeNode clonedNode;

            // A node cloned before, directly or as an ancestor of an earlier request, comes back
            // as the same instance and is not cloned again.
            if (mClonedNodesByItem.TryGetValue(node.ItemId, out clonedNode))
            {
                return clonedNode;
            }

            TreeNode clonedParent = GetClonedParent(node);

            return ReplaceNodeWithCloned(node, clonedParent);
        }

        public bool IsClonedNode(TreeNode node)
        {
            return mClonedNodesByItem.ContainsKey(node.ItemId);
        }

        /// <summary>
        /// Returns the clone of the node's direct parent, or null when the node has no entry in the
        /// parent map or its parent is null. Example: chain R, A, B, N with only R already cloned;
        /// the walk pushes B and then A and stops at R's clone. It then clones A under R's clone
        /// and B under A's clone, and returns B's clone.
        /// </summary>
        TreeNode GetClonedParent(TreeNode node)
        {
            TreeNode originalNode = node;

            TreeNode lastClonedParent = null;

            Stack<TreeNode> pendingToClone = new Stack<TreeNode>();

            TreeNode originalParent;

            while (mOriginalParentsByItemId.TryGetValue(
                originalNode.ItemId, out originalParent))
            {
                // A failed TryGetValue writes null into lastClonedParent, so it ends up holding
                // the cloned ancestor only when the walk stops on one.
                if (originalParent == null ||
                    mClonedNodesByItem.TryGetValue(
                        originalParent.ItemId, out lastClonedParent))
                {
                    break;
                }

                pendingToClone.Push(originalParent);

                originalNode = originalParent;
            }

            while (pendingToClone.Count > 0)
            {
                originalNode = pendingToClone.Pop();

                lastClonedParent = ReplaceNodeWithCloned(
                    originalNode, lastClonedParent);
            }

            return lastClonedParent;
        }

        TreeNode ReplaceNodeWithCloned(TreeNode node, TreeNode clonedParent)
        {
            TreeNode clonedNode = CloneNode(node);

            mClonedNodesByItem[node.ItemId] = clonedNode;

            // A null parent leaves the clone detached, as the new top of the cloned path.
            if (clonedParent == null)
            {
                return clonedNode;
            }

            TreeNodeServer.ReplaceChildByReference(
                clonedParent, clonedNode, node);

            return clonedNode;
        }

        static TreeNode CloneNode(TreeNode node)
        {
            TreeNode clonedNode = new TreeNode(
                node.Name, node.RevInfo, node.ItemFSProtection);

            if (XlinkTreeNode.IsXlinkNode(node))
            {
                clonedNode = new XlinkTreeNode(
                    clonedNode, XlinkTreeNode.GetXlink(node));
            }

            if (node.HasChildren)
            {
                TreeNodeServer.SetChildren(
                    clonedNode, node, true);
            }

            return clonedNode;
        }

        readonly Dictionary<object, TreeNode
            > mOriginalParentsByItemId;

        /// <summary>
        /// Maps item id to its clone and only grows. It is the cache behind IsClonedNode and the
        /// stopping point for GetClonedParent.
        /// </summary>
        readonly Dictionary<object, TreeNode
            > mClonedNodesByItem =
            new Dictionary<object, TreeNode>();
    }
}
