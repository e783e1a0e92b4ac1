/*
 * Caches, per repository, the root trees of changesets and the nodes and revision infos inside
 * them, so identical subtrees and revisions are held once. Instances come from Get, which
 * registers them with CacheManager under TreeCacheRange. Saving a root tree indexes it by revision
 * id, walks its subtree to replace nodes equal to ones already cached, and records each
 * RevisionInfo in mRevisionIndex. Later GUID, owner and type updates modify those index entries in
 * place. Removing a deleted changeset records it, so later saves for that changeset are ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Server;

namespace Codice.CM.Data.TreeReader.Cache.Local
{
    public class TreeLocalCache : IBaseCache, IStorableCache, ITreeCache
    {
        #region Public methods: IBaseCache implementation

        /// <summary>
        /// Also called from SaveRootTree while the writer lock is held, which works because
        /// ReaderWriterLock lets the owning thread take the writer lock again.
        /// </summary>
        public void Clear()
        {
            mLog.DebugFormat("Clearing TreeCache for repository {0}", mRepId);

            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mRootTrees.Clear();
                mTreeNodesCache.Clear();
                mRevisionIndex.Clear();
                mCsetIdRevId.Clear();
                mDeletedCsets.CleanOutOfDate();
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        public string GetName()
        {
            return string.Format("TreeCache-RepId:{0}", mRepId);
        }

        /// <summary>
        /// The three counts are read under one reader lock, so they describe the same moment.
        /// </summary>
        public CacheCount GetCount()
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                CacheCount count = new CacheCount();
                count.Add("Trees count", mRootTrees.Count);
                count.Add("TreeNodes count", mTreeNodesCache.Count);
                count.Add("RevInfos count", mRevisionIndex.Count);

                return count;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        public long GetTotalCount()
        {
            return mRootTrees.Count + mTreeNodesCache.Count + mRevisionIndex.Count;
        }
        #endregion

        #region Public methods: ITreeCache implementation

        public void Save()
        {
            TreeCacheStorer.SaveTreeCache(this);
        }

        public void LoadAll()
        {
            TreeCacheStorer.LoadAll(mConfig);
        }

        /// <summary>
        /// Changes the RevisionInfo instance stored in the index, which is the RevInfo object of
        /// the node that first indexed it. Unknown revisions are ignored.
        /// </summary>
        public void SetRevisionGuid(long revId, Guid guid)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                RevisionInfo revInfo;
                if (!mRevisionIndex.TryGetValue(revId, out revInfo))
                    return;

                revInfo.GUID = guid;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Returns Guid.Empty when the revision is not indexed.
        /// </summary>
        public Guid GetRevisionGuid(long revId)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                RevisionInfo revInfo;
                if (!mRevisionIndex.TryGetValue(revId, out revInfo))
                    return Guid.Empty;

                return revInfo.GUID;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// The instance that CacheManager.Add returns is the one handed back to the caller.
        /// </summary>
        internal static TreeLocalCache Get(ConnectionConfig config, RepId repId)
        {
            if (ServerConf.Get().IsCloud1())
                throw new NotSupportedException("The local tree cache is not supported on cloud.");

            TreeLocalCache result = CacheManager.Get(TreeCacheRange, repId) as TreeLocalCache;

            if (result == null)
            {
                result = new TreeLocalCache(config, repId);
                result = CacheManager.Add(TreeCacheRange, repId, result) as TreeLocalCache;
            }

            return result;
        }

        int GetMaxCachedTrees()
        {
            return mConfig.ConfigParams.GetMaxCachedTrees();
        }

        /// <summary>
        /// Returns the cached root for the same revision id if there is one, otherwise the given
        /// root after caching it. Nothing is cached for a recently deleted changeset, a limit of 0
        /// or changeset 0. When the stored count already exceeds the limit, the whole cache is
        /// cleared first: with a limit of 100, the 102nd distinct root finds 101 stored and clears
        /// them.
        /// </summary>
        internal TreeNode SaveRootTree(TreeNode root)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (mDeletedCsets.IsDeletedCset(root.RevInfo.Changeset))
                    return root;

                long maxCachedTrees = GetMaxCachedTrees();
                if (maxCachedTrees == 0)
                    return root;

                if (root.RevInfo.Changeset == 0)
                    return root;

                if (mRootTrees.Count > maxCachedTrees)
                    Clear();

                if (mRootTrees.ContainsKey(root.RevInfo.Id))
                    return mRootTrees[root.RevInfo.Id];

                mRootTrees.Add(root.RevInfo.Id, root);

                SaveSubtree(root);

                return root;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Caches the children of a partial tree without storing the tree itself as a root. Files
        /// are only indexed, and directories are saved as subtrees. Unlike SaveRootTree, it stops
        /// adding once the root count reaches the limit instead of clearing the cache.
        /// </summary>
        internal void SavePartialTree(TreeNode tree)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (!tree.HasChildren)
                    return;

                long maxCachedTrees = GetMaxCachedTrees();

                if (maxCachedTrees == 0)
                    return;

                if (tree.RevInfo.Changeset == 0)
                    return;

                if (mRootTrees.Count >= maxCachedTrees)
                    return;

                foreach (TreeNode child in tree.Children)
                {
                    if (!child.IsDirectory())
                        UpdateRevIndex(child);
                    else
                        SaveSubtree(child);
                }
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// A limit of zero or less makes every lookup return null.
        /// </summary>
        internal TreeNode GetRootTree(long revId)
        {
            if (GetMaxCachedTrees() <= 0)
                return null;

            TreeNode res = null;
            mLock.AcquireReaderLock(Timeout.Infinite);

            try
            {
                mRootTrees.TryGetValue(revId, out res);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
            return res;
        }

        /// <summary>
        /// Nodes without RevInfo are never cached, so they return null without taking the lock.
        /// </summary>
        internal TreeNode GetEqualNode(TreeNode node)
        {
            if (GetMaxCachedTrees() <= 0)
                return null;

            if (node.RevInfo == null)
                return null;

            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return mTreeNodesCache.GetEqualNode(node);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal TreeNode GetNodeWithEqualChildren(long revId)
        {
            if (GetMaxCachedTrees() <= 0)
                return null;

            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return mTreeNodesCache.GetNodeWithEqualChildren(revId);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal List<TreeNode> GetRootTrees()
        {
            List<TreeNode> res = new List<TreeNode>();
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                foreach (TreeNode root in mRootTrees.Values)
                {
                    res.Add(root);
                }
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }

            return res;
        }

        /// <summary>
        /// Ignored for recently deleted changesets; otherwise a later call replaces the earlier
        /// root id.
        /// </summary>
        internal void SaveIndexRevisionForChangeset(long csetId, long rootRevId)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (mDeletedCsets.IsDeletedCset(csetId))
                    return;

                mCsetIdRevId[csetId] = rootRevId;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// The reader lock is released before GetRootTree, which takes it again. A changeset whose
        /// root is no longer cached gives null.
        /// </summary>
        internal TreeNode GetRootTreeByChangeset(long csetId)
        {
            long rootRevId;
            mLock.AcquireReaderLock(Timeout.Infinite);

            try
            {
                if (!mCsetIdRevId.TryGetValue(csetId, out rootRevId))
                    return null;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
            return GetRootTree(rootRevId);
        }

        internal void UpdateRevisionOwner(long revId, SEID seid, long ownerId)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                RevisionInfo revInfo;
                if (!mRevisionIndex.TryGetValue(revId, out revInfo))
                    return;

                revInfo.Owner = seid;
                revInfo.FIdOwner = ownerId;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        internal void UpdateRevisionType(long revId, EnumRevisionType type)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                RevisionInfo revInfo;
                if (!mRevisionIndex.TryGetValue(revId, out revInfo))
                    return;

                revInfo.Type = type;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Returns -1 for a revision that is not indexed, the same convention GetRevisionItemId
        /// uses.
        /// </summary>
        internal long GetRevisionSize(long revId)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                RevisionInfo revInfo;
                if (!mRevisionIndex.TryGetValue(revId, out revInfo))
                    return -1;

                return revInfo.Size;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal long GetRevisionItemId(long revId)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                RevisionInfo revInfo;
                if (!mRevisionIndex.TryGetValue(revId, out revInfo))
                    return -1;

                return revInfo.ItemId;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        internal RevisionInfo GetRevisionInfo(long revId)
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                RevisionInfo revInfo;
                if (!mRevisionIndex.TryGetValue(revId, out revInfo))
                    return null;

                return revInfo;
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Recording the changeset as deleted makes later SaveRootTree and
        /// SaveIndexRevisionForChangeset calls for it do nothing.
        /// </summary>
        internal void CleanChangesetInfo(ChangesetInfo cset)
        {
            mLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                mDeletedCsets.AddDeletedCset(cset.ChangesetId);

                RemoveChangesetTree(cset.ChangesetId, cset.RootRevId);

                mCsetIdRevId.Remove(cset.ChangesetId);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Does nothing unless the cached root at rootRevId belongs to csetId, so a root stored for
        /// another changeset is left alone.
        /// </summary>
        void RemoveChangesetTree(long csetId, long rootRevId)
        {
            TreeNode tree;
            if (!mRootTrees.TryGetValue(rootRevId, out tree))
                return;

            if ((tree.RevInfo == null) || (tree.RevInfo.Changeset != csetId))
                return;

            mRootTrees.Remove(rootRevId);

            RemoveChangesetTree(csetId, tree);
        }

        /// <summary>
        /// Recursion stops at any node whose revision belongs to another changeset, so nodes of
        /// other changesets, which other roots may reference, stay cached. File nodes are only
        /// removed from the revision index. Directories also leave the nodes cache before their
        /// children are visited.
        /// </summary>
        void RemoveChangesetTree(long csetId, TreeNode csetTreeNode)
        {
            if ((csetTreeNode.RevInfo == null) || (csetTreeNode.RevInfo.Changeset != csetId))
                return;

            mRevisionIndex.Remove(csetTreeNode.RevInfo.Id);

            if (csetTreeNode.RevInfo.Type != EnumRevisionType.enDirectory)
                return;

            mTreeNodesCache.Remove(csetTreeNode);

            if (!csetTreeNode.HasChildren)
                return;

            foreach (TreeNode node in csetTreeNode.Children)
            {
                RemoveChangesetTree(csetId, node);
            }
        }

        /// <summary>
        /// Indexes the node's revision first. If a directory with the same revision id is already
        /// cached, the node takes that directory's children and the walk stops. Otherwise the node
        /// is cached, and each child equal to a cached node is replaced in the raw children list by
        /// the cached instance. New files are indexed and cached, and new directories are walked
        /// recursively.
        /// </summary>
        void SaveSubtree(TreeNode node)
        {
            if (node.RevInfo == null) return;

            UpdateRevIndex(node);

            TreeNode cachedNode = mTreeNodesCache.GetNodeWithEqualChildren(node.RevInfo.Id);
            if (cachedNode != null)
            {
                UnifySubtree(node, cachedNode);
                return;
            }

            mTreeNodesCache.CacheNode(node);

            if (!node.HasChildren)
                return;

            List<TreeNode> children = TreeNodeServer.GetRawChildrenList(node);
            for (int i = children.Count - 1; i >= 0; i--)
            {
                TreeNode childNode = children[i];
                if (childNode.RevInfo == null)
                    continue;

                TreeNode equalChild = mTreeNodesCache.GetEqualNode(childNode);
                if (equalChild != null)
                {
                    children[i] = equalChild;
                    continue;
                }

                if (childNode.RevInfo.Type != EnumRevisionType.enDirectory)
                {
                    UpdateRevIndex(childNode);

                    mTreeNodesCache.CacheNode(childNode);
                    continue;
                }

                SaveSubtree(childNode);
            }
        }

        /// <summary>
        /// A node that already is the cached instance is left unchanged. Otherwise its revision is
        /// indexed and it receives the cached node's children through TreeNodeServer.SetChildren.
        /// </summary>
        void UnifySubtree(TreeNode node, TreeNode cachedNode)
        {
            if (node == cachedNode)
                return;

            UpdateRevIndex(node);

            TreeNodeServer.SetChildren(node, cachedNode, true);
        }

        /// <summary>
        /// The first RevisionInfo stored for a revision id stays in the index. Later nodes with
        /// that id are passed the indexed one through UpdateRevisionInfo instead of replacing it.
        /// </summary>
        void UpdateRevIndex(TreeNode node)
        {
            if (node.RevInfo == null) return;

            long revId = node.RevInfo.Id;

            RevisionInfo info;
            if (mRevisionIndex.TryGetValue(revId, out info))
            {
                node.UpdateRevisionInfo(info);
                return;
            }

            mRevisionIndex[revId] = node.RevInfo;
        }

        /// <summary>
        /// Takes a reader lock for the caller, who must pair it with Unlock on the same thread,
        /// because a ReaderWriterLock release belongs to the acquiring thread.
        /// </summary>
        internal void Lock()
        {
            mLock.AcquireReaderLock(Timeout.Infinite);
        }

        internal void Unlock()
        {
            mLock.ReleaseReaderLock();
        }
        #endregion

        #region Private methods

        TreeLocalCache(ConnectionConfig config, RepId repId)
        {
            mConfig = config;
            mRepId = repId;
        }
        #endregion

        #region Public properties

        internal RepId RepId
        {
            get
            {
                return mRepId;
            }
        }
        #endregion

        #region Private properties

        internal Dictionary<long, RevisionInfo> RevisionIndex { get { return mRevisionIndex; } }
        #endregion

        #region Private members

        /// <summary>
        /// Maps a changeset id to its root revision id; GetRootTreeByChangeset reads it.
        /// </summary>
        readonly Dictionary<long, long> mCsetIdRevId
            = new Dictionary<long, long>();

        /// <summary>
        /// Maps a root revision id to its root node. Its count is the one compared with the limit
        /// on cached trees.
        /// </summary>
        readonly Dictionary<long, TreeNode> mRootTrees
            = new Dictionary<long, TreeNode>();

        readonly TreeNodesCache mTreeNodesCache
            = new TreeNodesCache();

        /// <summary>
        /// Maps a revision id to its RevisionInfo; the update and lookup methods share these
        /// entries.
        /// </summary>
        readonly Dictionary<long, RevisionInfo> mRevisionIndex
            = new Dictionary<long, RevisionInfo>();

        readonly RecentlyDeletedCsets mDeletedCsets
            = new RecentlyDeletedCsets();

        /// <summary>
        /// Guards all the collections above, and every non-private method that changes them holds
        /// the writer lock. Private helpers such as SaveSubtree and RemoveChangesetTree take no
        /// lock and rely on their callers holding the writer lock.
        /// </summary>
        readonly ReaderWriterLock mLock
            = new ReaderWriterLock();

        RepId mRepId;
        ConnectionConfig mConfig;
        #endregion

        #region Public class members

        /// <summary>
        /// One cache id is reserved per process for all TreeLocalCache instances, and the
        /// repository id selects the instance within it.
        /// </summary>
        public static readonly int TreeCacheRange = CacheManager.GetNextCacheId();
        #endregion

        #region Class member

        static readonly ILog mLog = LogManager.GetLogger("TreeNodeReader");
        #endregion
    }
}
