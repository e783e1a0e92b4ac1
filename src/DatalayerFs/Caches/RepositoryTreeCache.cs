/*
 * Caches tree nodes by revision id and changeset root revision ids by changeset id, all behind one
 * lock. AddCompleteTree walks a tree breadth-first, indexing each node that has revision info and
 * swapping already cached children for shared, unified nodes; once mMaxCacheTrees trees have been
 * added, the next call wipes the cache. When a MultiInstanceResetControlFile is given, several
 * entry points check it and clear local state if a reset is needed, and the mutating entry points
 * call NotifyReset on it. ThreadSafeNodeByRevIdCache gives callers locked read access to the same
 * node dictionary.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs.Caches
{
    internal class RepositoryTreeCache
    {
        internal RepositoryTreeCache(
            int maxCachedTrees,
            MultiInstanceResetControlFile controlFile)
        {
            mMaxCacheTrees = maxCachedTrees;
            mMultiIntanceControlFile = controlFile;
        }

        /// <summary>
        /// Returns false on a miss. In multi-instance mode a pending reset clears everything first,
        /// so the lookup then misses.
        /// </summary>
        internal bool TryGetChangesetRootRevision(int csetId, out int rootRevId)
        {
            lock(mSyncLock)
            {
                if (mMultiIntanceControlFile != null && mMultiIntanceControlFile.IsResetNeeded())
                    DoClear();

                return mRootRevIdByCsetId.TryGetValue(csetId, out rootRevId);
            }
        }

        /// <summary>
        /// Unlike the lookup, this write does not consult the control file first.
        /// </summary>
        internal void SetChangesetRootRevision(int csetId, int rootRevId)
        {
            lock(mSyncLock)
            {
                ResizeDictionary.ResizeIfFull(mRootRevIdByCsetId);
                mRootRevIdByCsetId[csetId] = rootRevId;
            }
        }

        /// <summary>
        /// The count compared against mMaxCacheTrees grows by one per newly indexed root, not per
        /// node, and reaching it wipes the whole cache rather than trimming it. The returned node
        /// can be an already cached or unified node rather than tree itself.
        /// </summary>
        internal TreeNode AddCompleteTree(TreeNode tree)
        {
            lock (mSyncLock)
            {
                if (mNumCachedTrees >= mMaxCacheTrees)
                    DoClear();

                return CacheTree(tree);
            }
        }

        /// <summary>
        /// Changes the RevInfo that every cached node for this revision shares, since unified nodes
        /// reuse the cached RevInfo. In multi-instance mode it first applies any pending reset and
        /// then calls NotifyReset, even when the revision isn't cached locally.
        /// </summary>
        internal void UpdateRevisionType(int revId, EnumRevisionType revType)
        {
            lock (mSyncLock)
            {
                if (mMultiIntanceControlFile != null)
                {
                    if (mMultiIntanceControlFile.IsResetNeeded())
                        DoClear();

                    mMultiIntanceControlFile.NotifyReset();
                }

                TreeNode node;
                if (!mNodeByRevId.TryGetValue(revId, out node))
                    return;

                node.RevInfo.Type = revType;
            }
        }

        internal void UpdateRevisionOwner(int revId, SEID owner)
        {
            lock (mSyncLock)
            {
                TreeNode node;
                if (!mNodeByRevId.TryGetValue(revId, out node))
                    return;

                node.RevInfo.Owner = owner;
            }
        }

        /// <summary>
        /// The wrapper shares mNodeByRevId and mSyncLock instead of copying them. Because DoClear
        /// empties the dictionary in place, a wrapper obtained earlier sees later clears and
        /// additions.
        /// </summary>
        internal ThreadSafeNodeByRevIdCache GetNodeByRevIdCache()
        {
            lock (mSyncLock)
            {
                if (mMultiIntanceControlFile != null && mMultiIntanceControlFile.IsResetNeeded())
                    DoClear();

                return new ThreadSafeNodeByRevIdCache(
                    mNodeByRevId, mSyncLock);
            }
        }

        /// <summary>
        /// Forgets the changeset's root mapping, then removes cached nodes of that changeset
        /// starting at its root revision. Nothing more is removed when the root isn't cached or is
        /// recorded under a different changeset.
        /// </summary>
        internal void CleanChangeset(int csetId, int csetRootRevId)
        {
            lock (mSyncLock)
            {
                if (mMultiIntanceControlFile != null)
                {
                    if (mMultiIntanceControlFile.IsResetNeeded())
                        DoClear();

                    mMultiIntanceControlFile.NotifyReset();
                }

                mRootRevIdByCsetId.Remove(csetId);

                TreeNode nodeToClean;
                if (!mNodeByRevId.TryGetValue(csetRootRevId, out nodeToClean))
                    return;

                if (nodeToClean.RevInfo.Changeset != csetId)
                    return;

                RemoveChangesetTree(csetId, nodeToClean);
            }
        }

        /// <summary>
        /// Calls NotifyReset on the control file before clearing; DoClear then updates the local
        /// reset time.
        /// </summary>
        internal void Clear()
        {
            lock (mSyncLock)
            {
                if (mMultiIntanceControlFile != null)
                    mMultiIntanceControlFile.NotifyReset();

                DoClear();
            }
        }

        internal class ThreadSafeNodeByRevIdCache
        {
            internal ThreadSafeNodeByRevIdCache(
                Dictionary<int, TreeNode> cache, object syncLock)
            {
                mSyncLock = syncLock;
                mCache = cache;
            }

            /// <summary>
            /// Returns false with itemId set to -1 when the revision isn't cached.
            /// </summary>
            internal bool TryGetRevisionItem(int revId, out long itemId)
            {
                lock (mSyncLock)
                {
                    TreeNode node;
                    if (!mCache.TryGetValue(revId, out node))
                    {
                        itemId = -1;
                        return false;
                    }

                    itemId = node.RevInfo.ItemId;
                    return true;
                }
            }

            internal bool TryGetRevisionNode(int revId, out TreeNode cachedNode)
            {
                lock (mSyncLock)
                {
                    return mCache.TryGetValue(revId, out cachedNode);
                }
            }

            readonly object mSyncLock;
            readonly Dictionary<int, TreeNode> mCache;
        }

        /// <summary>
        /// Clears the dictionaries in place rather than replacing them, which keeps
        /// ThreadSafeNodeByRevIdCache wrappers attached to the live dictionary.
        /// </summary>
        void DoClear()
        {
            mNodeByRevId.Clear();
            mRootRevIdByCsetId.Clear();
            mNumCachedTrees = 0;

            if (mMultiIntanceControlFile == null)
                return;

            mMultiIntanceControlFile.UpdateLocalResetTime();
        }

        /// <summary>
        /// If the root revision is already indexed, returns the cached or unified node without
        /// descending and without counting a new tree. Otherwise it indexes the root and visits
        /// each node's children from last to first. A child whose revision is already cached is
        /// replaced in its parent by the unified node and not descended into; a new child is
        /// indexed and queued if it has children. The root's RevInfo is read without a null check,
        /// so the root needs revision info.
        /// </summary>
        TreeNode CacheTree(TreeNode tree)
        {
            int currentRevId = (int)tree.RevInfo.Id;

            TreeNode cachedNode;
            if (mNodeByRevId.TryGetValue(currentRevId, out cachedNode))
                return UnifyNodes(tree, cachedNode);

            ResizeDictionary.ResizeIfFull(mNodeByRevId);
            mNodeByRevId.Add(currentRevId, tree);

            mNumCachedTrees++;

            if (!tree.HasChildren)
                return tree;

            Queue<TreeNode> pendingNodesToProcess = new Queue<TreeNode>();
            pendingNodesToProcess.Enqueue(tree);
            while (pendingNodesToProcess.Count > 0)
            {
                TreeNode node = pendingNodesToProcess.Dequeue();

                // Called with the child count before the loop adds up to that many entries to the
                // dictionary.
                ResizeDictionary.ResizeIfNeededForAdding(node.ChildrenCount, mNodeByRevId);

                for (int i = node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode childNode = node.GetChild(i);

                    // nodes without revision info are never cached
                    if (childNode.RevInfo == null)
                        continue;

                    currentRevId = (int)childNode.RevInfo.Id;
                    if (mNodeByRevId.TryGetValue(currentRevId, out cachedNode))
                    {
                        TreeNodeServer.UpdateChild(
                            node, UnifyNodes(childNode, cachedNode), i);
                        continue;
                    }

                    mNodeByRevId.Add(currentRevId, childNode);

                    if (childNode.HasChildren)
                        pendingNodesToProcess.Enqueue(childNode);
                }
            }

            return tree;
        }

        /// <summary>
        /// Returns the cached node when both are the same reference or share name and
        /// ItemFSProtection. Otherwise it makes a new node with this node's name and protection but
        /// the cached RevInfo, and gives it the cached node's children when there are any. Nodes
        /// with differing names over one revision therefore still share revision data and subtrees.
        /// </summary>
        static TreeNode UnifyNodes(TreeNode node, TreeNode cachedNode)
        {
            if (node == cachedNode)
                return cachedNode;

            if (node.ItemFSProtection == cachedNode.ItemFSProtection &&
                node.Name == cachedNode.Name)
                return cachedNode;

            TreeNode unifiedNode = new TreeNode(
                node.Name, cachedNode.RevInfo, node.ItemFSProtection);

            if (!cachedNode.HasChildren)
                return unifiedNode;

            TreeNodeServer.SetChildren(unifiedNode, cachedNode, false);

            return unifiedNode;
        }

        /// <summary>
        /// Breadth-first removal that skips nodes without revision info, nodes from other
        /// changesets and nodes not present in mNodeByRevId, and does not descend past them.
        /// Subtrees reached only through such nodes stay cached.
        /// </summary>
        void RemoveChangesetTree(int csetId, TreeNode node)
        {
            Queue<TreeNode> pendingNodesToProcess = new Queue<TreeNode>();
            pendingNodesToProcess.Enqueue(node);
            while (pendingNodesToProcess.Count > 0)
            {
                node = pendingNodesToProcess.Dequeue();
                if (node.RevInfo == null)
                    continue;

                if (node.RevInfo.Changeset != csetId)
                    continue;

                if (!mNodeByRevId.Remove((int)node.RevInfo.Id))
                    continue;

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    pendingNodesToProcess.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Counts the trees whose root AddCompleteTree newly indexed; only DoClear resets it.
        /// </summary>
        int mNumCachedTrees;

        readonly int mMaxCacheTrees;
        readonly MultiInstanceResetControlFile mMultiIntanceControlFile;

        readonly object mSyncLock = new object();
        readonly Dictionary<int, TreeNode> mNodeByRevId =
            new Dictionary<int, TreeNode>();
        readonly Dictionary<int, int> mRootRevIdByCsetId =
            new Dictionary<int, int>();
    }
}
