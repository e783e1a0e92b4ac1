/*
 * Locates nodes and parents in one tree and answers ancestry questions. Node and parent lookups
 * walk the tree recursively on every call. IsNodeUnderFolder and ContainsNode instead go through a
 * ParentNodeCache built lazily over the same tree. AddDeclaration, MoveDeclaration and
 * RemoveDeclaration keep that cache in step with edits; until it has been filled they do nothing,
 * because the first fill reads the tree as it then is.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class TreeNodeFinder
    {
        public TreeNodeFinder(TreeNode tree)
        {
            mTree = tree;
            mParentsCache = new ParentNodeCache(tree);
        }

        public TreeNode GetNode(
            long id)
        {
            return FindNode(id, mTree);
        }

        internal long GetParentId(long id)
        {
            TreeNode parent = GetParentNode(id);

            // -1 covers both the root, which has no parent, and an id that is not in the tree.
            if (parent == null)
                return -1;

            return parent.Declaration.Id;
        }

        public TreeNode GetParentNode(
            long id)
        {
            return FindParent(id, mTree);
        }

        /// <summary>
        /// Depth-first pre-order search; with duplicate ids, the first match in that order is
        /// returned.
        /// </summary>
        public static TreeNode FindNode(
            long id,
            TreeNode root)
        {
            if (root.Declaration.Id == id)
                return root;

            if (!root.HasChildren)
                return null;

            foreach (TreeNode child in root.Children)
            {
                TreeNode foundedNode = FindNode(id, child);

                if (foundedNode != null) return foundedNode;
            }

            return null;
        }

        public static TreeNode FindParent(
            TreeNode node,
            TreeNode root)
        {
            return FindParent(node.Declaration.Id, root);
        }

        public static TreeNode FindParent(
            long id,
            TreeNode root)
        {
            // Matches on a direct child's id, so the root itself never has a parent and yields
            // null.
            if (!root.HasChildren)
                return null;

            foreach (TreeNode child in root.Children)
            {
                if (child.Declaration.Id == id)
                    return root;

                TreeNode foundedNode = FindParent(id, child);

                if (foundedNode != null) return foundedNode;
            }

            return null;
        }

        internal bool IsUnderNode(long idToCheck, long id)
        {
            TreeNode nodeToCheck = GetNode(idToCheck);

            TreeNode checkedNode = FindNode(
                nodeToCheck.Declaration.Id, nodeToCheck);

            return IsUnderNode(checkedNode, id);
        }

        internal bool IsNodeUnderFolder(long declarationId, long folderDeclarationId)
        {
            return mParentsCache.IsNodeUnderFolder(declarationId, folderDeclarationId);
        }

        public void AddDeclaration(long declarationId, long parentId, int position)
        {
            if (!mParentsCache.IsFilled)
                return;

            mParentsCache.SetDeclarationParent(declarationId, parentId, position);
        }

        public void MoveDeclaration(
            long declarationId,
            long srcParentId,
            int srcPosition,
            long dstParentId,
            int dstPosition)
        {
            if (!mParentsCache.IsFilled)
                return;

            // There is nothing to record when neither the parent nor the position changed.
            if (srcParentId == dstParentId && srcPosition == dstPosition)
                return;

            mParentsCache.SetDeclarationParent(
                declarationId, dstParentId, dstPosition);
        }

        public void RemoveDeclaration(
            long declarationId, bool bIsContainerDeclaration)
        {
            // A removed container takes its descendants with it, and their entries would otherwise
            // stay, so the whole cache is dropped and rebuilt on next use.
            if (bIsContainerDeclaration)
            {
                Invalidate();
                return;
            }

            mParentsCache.Remove(declarationId);
        }

        public bool ContainsNode(long nodeId)
        {
            return mParentsCache.Contains(nodeId);
        }

        public void Invalidate()
        {
            mParentsCache.Clear();
        }

        /// <summary>
        /// Counts the node itself as being under id, unlike IsNodeUnderFolder, which checks only
        /// ancestors; each step up searches the whole tree again.
        /// </summary>
        bool IsUnderNode(TreeNode nodeToCheck, long id)
        {
            if (nodeToCheck == null)
                return false;

            if (nodeToCheck.Declaration.Id == id)
                return true;

            TreeNode parentNode = GetParentNode(
                nodeToCheck.Declaration.Id);

            return IsUnderNode(parentNode, id);
        }

        TreeNode mTree;
        ParentNodeCache mParentsCache;
    }
}
