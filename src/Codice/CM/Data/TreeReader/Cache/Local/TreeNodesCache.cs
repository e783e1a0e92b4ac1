/*
 * Holds the tree nodes that TreeLocalCache shares, in two maps. mCache maps a node to the first
 * stored node that TreeNode equality treats as equal, and mDirNodeCache maps a revision id to a
 * cached directory node. It has no lock of its own, and TreeLocalCache calls it only while holding
 * its own lock.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Data.TreeReader.Cache.Local
{
    class TreeNodesCache
    {
        #region Public properties

        internal int Count { get { return mCache.Count; } }
        #endregion

        #region Public methods

        /// <summary>
        /// If an equal node is already cached, that node is kept and the new one is ignored. A new
        /// directory also replaces any directory entry with the same revision id.
        /// </summary>
        internal void CacheNode(TreeNode node)
        {
            if (mCache.ContainsKey(node))
                return;

            mCache.Add(node, node);

            if (!node.IsDirectory())
                return;

            mDirNodeCache[node.RevInfo.Id] = node;
        }

        internal TreeNode GetEqualNode(TreeNode node)
        {
            TreeNode equalNode;
            if (!mCache.TryGetValue(node, out equalNode))
                return null;

            return equalNode;
        }

        internal TreeNode GetNodeWithEqualChildren(long revId)
        {
            TreeNode cachedNode;
            if (!mDirNodeCache.TryGetValue(revId, out cachedNode))
                return null;

            return cachedNode;
        }

        internal void Clear()
        {
            mDirNodeCache.Clear();
            mCache.Clear();
        }

        /// <summary>
        /// Requires RevInfo; TreeLocalCache calls this only for directory nodes that have one.
        /// </summary>
        internal void Remove(TreeNode node)
        {
            mCache.Remove(node);
            mDirNodeCache.Remove(node.RevInfo.Id);
        }
        #endregion

        #region Private members

        readonly Dictionary<TreeNode, TreeNode> mCache = new Dictionary<TreeNode, TreeNode>();

        readonly Dictionary<long, TreeNode> mDirNodeCache = new Dictionary<long, TreeNode>();
        #endregion
    }
}
