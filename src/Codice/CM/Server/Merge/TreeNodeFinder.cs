/*
 * Answers path and item queries over one tree. Paths resolve by walking the tree, while item
 * membership and ancestry come from a ParentItemCache built from the same tree. AddItem and
 * MoveItem update that cache only while it reports IsFilled, and removing a directory clears it.
 * GetItemPath asks the cache for the item's parents below the root, then descends the tree child
 * by child to turn those ids into names. The protected constructor shares both the tree and the
 * cache with the given finder.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public class TreeNodeFinder : MergePathResolver.IPathFinder, IItemLoadedChecker, IItemUnderFolderChecker
    {
        public TreeNodeFinder(TreeNode tree)
        {
            mTree = tree;
            mParentsCache = new ParentItemCache(tree);
        }

        protected TreeNodeFinder(TreeNodeFinder finder)
        {
            mTree = finder.mTree;
            mParentsCache = finder.mParentsCache;
        }

        public TreeNode GetNodeForPath(string path)
        {
            return TreeWalker.GetNodeForPath(path, mTree);
        }

        public string GetItemPath(object itemId)
        {
            // Items the parent cache does not hold give null without walking the tree.
            if (!ContainsItem(itemId))
                return null;

            string itemPath = FindNodePathOnTree(itemId);

            // The cache knows the item but the descent failed, so its entry is treated as stale
            // and dropped.
            if (itemPath == null)
                RemoveItemOutOfDate(itemId);

            return itemPath;
        }

        public bool IsValidPathForItem(string path, object itemId)
        {
            // Only a filled cache can show that an item is missing; otherwise the check falls
            // through to the tree lookup.
            if (IsMissingItem(itemId))
                return false;

            TreeNode node = GetNodeForPath(path);

            if (node == null)
                return false;

            return node.ItemId.Equals(itemId);
        }

        public bool ContainsItem(object itemId)
        {
            return mParentsCache.Contains(itemId);
        }

        public bool IsItemLoaded(string path, object itemId)
        {
            // A filled cache is taken as complete, so the path is not consulted.
            if (mParentsCache.IsFilled)
                return ContainsItem(itemId);

            TreeNode node = GetNodeForPath(path);
            if (node != null && node.ItemId.Equals(itemId))
                return true;
            return ContainsItem(itemId);
        }

        public void Invalidate()
        {
            mParentsCache.Clear();
        }

        public void AddItem(object itemId, object parentId)
        {
            if (!(mParentsCache.IsFilled))
                return;

            mParentsCache.SetItemParent(itemId, parentId);
        }

        public void MoveItem(object itemId, object srcParentId, object dstParentId)
        {
            if (!mParentsCache.IsFilled)
                return;

            // This compares references, so equal ids held in different boxes still reach
            // SetItemParent.
            if (srcParentId == dstParentId)
                return;

            mParentsCache.SetItemParent(itemId, dstParentId);
        }

        public void RemoveItem(object itemId, bool bIsDirectory)
        {
            // Directories clear the whole cache instead of removing one entry.
            if (bIsDirectory)
            {
                Invalidate();
                return;
            }

            mParentsCache.Remove(itemId);
        }

        public bool IsItemUnderFolder(string itemPath, object itemId, object folderItemId)
        {
            return mParentsCache.IsItemUnderFolder(itemPath, itemId, folderItemId);
        }

        internal bool IsItemUnderFolder(object itemId, object folderItemId)
        {
            return mParentsCache.IsItemUnderFolder(itemId, folderItemId);
        }

        void RemoveItemOutOfDate(object itemId)
        {
            mParentsCache.Remove(itemId);
        }

        string FindNodePathOnTree(object itemId)
        {
            if (mTree.ItemId.Equals(itemId))
                return "/";

            return FindNodePath(itemId);
        }

        string FindNodePath(object itemId)
        {
            if (mTree.ItemId.Equals(itemId))
                return "/";

            // Ancestor ids between the root and the item, or null when the cache cannot relate the
            // two.
            IList<object> relativeParents = mParentsCache.GetItemRelativeParents(itemId, mTree.ItemId);

            if (relativeParents == null)
                return null;

            // With the item appended, the loop descends to the item's own node. For example,
            // parents [A, B] plus item C produce /nameA/nameB/nameC from the nodes' names.
            relativeParents.Add(itemId);
            string path = "/";
            TreeNode processedNode = mTree;
            foreach (object nodeId in relativeParents)
            {
                processedNode = processedNode.GetChildByItemId(nodeId);
                if (processedNode == null)
                    return null;

                path = MergePathOperations.CombineCmPath(path, processedNode.Name);
            }

            return path;
        }

        bool IsMissingItem(object itemId)
        {
            if (!mParentsCache.IsFilled)
                return false;
            return !mParentsCache.Contains(itemId);
        }

        TreeNode mTree;
        ParentItemCache mParentsCache;
    }
}
