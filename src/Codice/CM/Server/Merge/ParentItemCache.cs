/*
 * Maps each item id in a tree to its parent's item id, filled lazily either along a single path or
 * by walking the whole tree. A lookup that misses triggers one full walk; after that the filled
 * flag stops further walks until Clear resets it. Changed nodes that are deleted or are the source
 * of a move are left out, an item stated as its own parent is logged and skipped, and an item met
 * under a second parent keeps the first one and is logged. BuildFilledParentItemCache also gives
 * back a node-by-item-id map from the same walk.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    internal class ParentItemCache
    {
        internal ParentItemCache(TreeNode tree)
        {
            mTree = tree;
        }

        /// <summary>
        /// One walk fills both the parent map and the node map and marks the cache as filled; for
        /// an id met twice, the node map keeps the first node found.
        /// </summary>
        internal static ParentItemCache BuildFilledParentItemCache(TreeNode tree,
            out Dictionary<object, TreeNode> nodesByItemIdCache)
        {
            ParentItemCache retCache = new ParentItemCache(tree);
            nodesByItemIdCache = new Dictionary<object, TreeNode>();

            FillParentPludNodeItemCaches(tree, null, retCache.mCache, nodesByItemIdCache);
            retCache.mbIsAllTreeCached = true;
            return retCache;
        }

        internal bool IsFilled
        {
            get { return mbIsAllTreeCached; }
        }

        /// <summary>
        /// On a miss the whole tree is cached, dropping partial entries, and the lookup is retried;
        /// null means a root (stored with a null parent) or an id not in the tree.
        /// </summary>
        internal object GetParentItemId(object itemId)
        {
            object parentId;
            if (mCache.TryGetValue(itemId, out parentId))
                return parentId;

            CacheAllTree();

            if (mCache.TryGetValue(itemId, out parentId))
                return parentId;

            return null;
        }

        /// <summary>
        /// The path is cached only if the item is unknown, which stores its ancestors without
        /// walking the whole tree.
        /// </summary>
        internal bool IsItemUnderFolder(string itemPath, object itemId, object folderItemId)
        {
            if (!mCache.ContainsKey(itemId))
                CachePath(itemPath);

            return IsItemUnderFolder(itemId, folderItemId);
        }

        /// <summary>
        /// Climbs parent links until the folder is found or a null parent is reached. For example,
        /// with parents 7 to 4 to 1, asking whether 7 is under 1 returns true.
        /// </summary>
        internal bool IsItemUnderFolder(object itemId, object folderItemId)
        {
            object itemParent = GetParentItemId(itemId);

            while (itemParent != null)
            {
                if (itemParent.Equals(folderItemId))
                    return true;

                itemParent = GetParentItemId(itemParent);
            }

            return false;
        }

        internal IList<object> GetItemRelativeParents(string itemPath, object itemId, object parentId)
        {
            if (!mCache.ContainsKey(itemId))
                CachePath(itemPath);

            return GetItemRelativeParents(itemId, parentId);
        }

        /// <summary>
        /// Collects the ancestors strictly between the item and parentId, then reverses them so the
        /// outermost comes first. For item 7 with parents 4, 2 and root 1, asking for parent 1
        /// gives [2, 4]; a direct child gives an empty list, and a parentId that is not an ancestor
        /// gives null.
        /// </summary>
        internal IList<object> GetItemRelativeParents(object itemId, object parentId)
        {
            List<object> retList = new List<object>();
            object itemParent = GetParentItemId(itemId);

            while (itemParent != null)
            {
                if (itemParent.Equals(parentId))
                {
                    retList.Reverse();
                    return retList;
                }

                retList.Add(itemParent);
                itemParent = GetParentItemId(itemParent);
            }

            return null;
        }

        /// <summary>
        /// Resetting the flag lets the next miss walk the tree again.
        /// </summary>
        internal void Clear()
        {
            mbIsAllTreeCached = false;
            mCache.Clear();
        }

        /// <summary>
        /// Overwrites any earlier parent for the item; an item given as its own parent is logged
        /// and not stored.
        /// </summary>
        internal void SetItemParent(
            object itemId, object parentId)
        {
            if (itemId.Equals(parentId))
            {
                mLog.ErrorFormat("The item {0} is its own parent", itemId);
                return;
            }

            mCache[itemId] = parentId;
        }

        internal void Remove(object itemId)
        {
            mCache.Remove(itemId);
        }

        /// <summary>
        /// A miss walks the whole tree once; after that a miss means the item is not in it.
        /// </summary>
        internal bool Contains(object itemId)
        {
            if (mCache.ContainsKey(itemId))
                return true;

            if (mbIsAllTreeCached)
                return false;

            CacheAllTree();
            return mCache.ContainsKey(itemId);
        }

        /// <summary>
        /// Clearing first drops entries added by CachePath or SetItemParent, so after this call the
        /// map reflects only the tree.
        /// </summary>
        internal void CacheAllTree()
        {
            if (mbIsAllTreeCached)
                return;

            mCache.Clear();

            FillParentItemCache(mTree, null);
            mbIsAllTreeCached = true;
        }

        /// <summary>
        /// The path is split on '/', element 0 is skipped and the walk starts at the root, so the
        /// first segment is taken to name the root. For "/a/b" the root is stored with parent null,
        /// a with the root's id, and b with a's id; a missing child stops the walk, keeping what
        /// was stored.
        /// </summary>
        void CachePath(string path)
        {
            if (path == null || path == string.Empty)
                return;

            string[] pathItems = path.Split('/');
            TreeNode treeToSearch = mTree;

            object parentId = null;
            for (int i = 1; i < pathItems.Length; i++)
            {
                AddNodeParent(treeToSearch, parentId, mCache);

                parentId = treeToSearch.ItemId;
                treeToSearch = treeToSearch.GetChildByName(pathItems[i]);

                if (treeToSearch == null)
                    return;
            }

            AddNodeParent(treeToSearch, parentId, mCache);
        }

        void FillParentItemCache(
            TreeNode node, object parentId)
        {
            if (node == null)
                return;

            AddNodeParent(node, parentId, mCache);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                FillParentItemCache(child, node.ItemId);
        }

        /// <summary>
        /// Same walk as FillParentItemCache, but it fills caller-supplied maps and also records
        /// nodes; unlike that method it does not accept a null node.
        /// </summary>
        static void FillParentPludNodeItemCaches(TreeNode node,
            object parentId,
            Dictionary<object, object> parentCache,
            Dictionary<object, TreeNode> nodeCache)
        {
            AddNodeParent(node, parentId, parentCache);

            if (!nodeCache.ContainsKey(node.ItemId))
                nodeCache[node.ItemId] = node;

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                FillParentPludNodeItemCaches(child, node.ItemId, parentCache, nodeCache);
        }

        /// <summary>
        /// The first parent recorded for an item wins; a later different parent is only logged, and
        /// a repeat of the same parent does nothing.
        /// </summary>
        static void AddNodeParent(
            TreeNode node, object parentId,
            Dictionary<object, object> parentCache)
        {
            if (!IsNodeNeeded(node))
                return;

            if (IsNodeItsOwnParent(node, parentId))
                return;

            if (!parentCache.TryGetValue(node.ItemId, out object oLoadedTwiceParentId))
            {
                parentCache[node.ItemId] = parentId;
                return;
            }

            if (IsSameParent(parentId, oLoadedTwiceParentId))
                return;

            mLog.ErrorFormat("The item {0} is loaded twice on parent {1} and parent {2}",
                node.ItemId, oLoadedTwiceParentId, parentId);
        }

        static bool IsNodeItsOwnParent(TreeNode node, object parentId)
        {
            if (!node.ItemId.Equals(parentId))
                return false;

            mLog.ErrorFormat("The item {0} is its own parent", node.ItemId);
            return true;
        }

        /// <summary>
        /// Plain nodes are always kept; changed nodes marked deleted or as the source of a move are
        /// left out of the map.
        /// </summary>
        static bool IsNodeNeeded(TreeNode node)
        {
            if (!(node is TreeChangedNode))
                return true;

            TreeChangedNode changedNode = (TreeChangedNode)node;

            if (changedNode.Deleted)
                return false;

            if (changedNode.MovedSrc)
                return false;

            return true;
        }

        /// <summary>
        /// Two null parents count as the same, as both are roots.
        /// </summary>
        static bool IsSameParent(
            object parent1, object parent2)
        {
            if (parent1 == null)
                return parent2 == null;

            return parent1.Equals(parent2);
        }

        TreeNode mTree;

        bool mbIsAllTreeCached;
        /// <summary>
        /// Item id to parent item id; roots map to null.
        /// </summary>
        Dictionary<object, object> mCache = new Dictionary<object, object>();

        protected static readonly ILog mLog = LogManager.GetLogger("FindMerge");
    }
}
