/*
 * An index of tree nodes by revision id, built from complete trees, that FullTreeBuilder uses to
 * turn ReferenceTreeNode placeholders into real nodes. AddCompleteTree fills the index.
 * TryResolveReference returns the cached node itself when its name and file-system protection
 * match the reference. Otherwise it builds a new node with the reference's name and protection,
 * the cached revision info and the cached node's children.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Server.Cloud
{
    public class ReferenceTreeNodeResolver
    {
        /// <summary>
        /// Breadth-first walk. A node without RevInfo, or one already indexed, is skipped together
        /// with its whole subtree. The first node seen for a revision id wins, and subtrees shared
        /// with an earlier tree are not walked again.
        /// </summary>
        public void AddCompleteTree(TreeNode tree)
        {
            Queue<TreeNode> remainingNodes = new Queue<TreeNode>();
            remainingNodes.Enqueue(tree);

            while (remainingNodes.Count > 0)
            {
                TreeNode node = remainingNodes.Dequeue();

                if (node.RevInfo == null)
                    continue;

                if (mNodesByRevId.ContainsKey(node.RevInfo.Id))
                    continue;

                mNodesByRevId.Add(node.RevInfo.Id, node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    remainingNodes.Enqueue(child);
                }
            }
        }

        public bool TryGetNodeFromRevId(long revId, out TreeNode node)
        {
            return mNodesByRevId.TryGetValue(revId, out node);
        }

        Dictionary<long, TreeNode> mNodesByRevId = new Dictionary<long, TreeNode>();

        internal bool TryResolveReference(ReferenceTreeNode reference, out TreeNode resolvedNode)
        {
            TreeNode referencedNode;

            // An unknown revision id returns false, and FullTreeBuilder then keeps the reference
            // pending.
            if (!mNodesByRevId.TryGetValue(reference.RevId, out referencedNode))
            {
                resolvedNode = null;
                return false;
            }

            if (IsCachedNodeEqualToReference(reference, referencedNode))
            {
                resolvedNode = referencedNode;
                return true;
            }

            // If the name or the protection differ we can not use the
            // existing node so create a new one with the expected props
            resolvedNode = new TreeNode(
                reference.Name, referencedNode.RevInfo, reference.ItemFSProtection);

            // The children come from the cached node through TreeNodeServer.SetChildren with
            // bCloneList set.
            TreeNodeServer.SetChildren(resolvedNode, referencedNode, bCloneList: true);
            return true;
        }

        /// <summary>
        /// Protection must match exactly, while name equality follows FSComparer's file-system
        /// rules.
        /// </summary>
        static bool IsCachedNodeEqualToReference(
            ReferenceTreeNode reference, TreeNode cachedNode)
        {
            if (reference.ItemFSProtection != cachedNode.ItemFSProtection)
                return false;

            return FSComparer.Get().IsSameName(reference.Name, cachedNode.Name);
        }

        public ReferenceTreeNodeResolver()
        {
        }
    }
}
