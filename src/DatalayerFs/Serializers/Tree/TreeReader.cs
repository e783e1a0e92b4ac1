/*
 * Rebuilds the directory tree under a root revision from a repository's storage files and caches.
 * TreeReader walks breadth-first from the root. For each directory revision it looks up the offset
 * of its children block, reads the child nodes, names them from the item name cache, and either
 * reuses a cached resolved node or collects the child for completion. After the walk,
 * FillRevisions fills every collected node in one pass from the memory-mapped revisions file, or
 * from the current transaction's revisions file, plus the xlink file and the changeset fields.
 * TreeResolver holds the state for one or more reads: it fetches per-repository caches, the child
 * item reader and raw file pointers lazily on first use, and Dispose releases whichever of them
 * were acquired.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Transactions;

using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace DatalayerFs.Serializers.Tree
{
    internal static class TreeReader
    {
        /// <summary>
        /// The resolver exists only for this single read and is disposed in finally, so mapped
        /// pointers and the child item reader are released even if the read throws.
        /// </summary>
        internal static TreeNode Read(
            uint orgId,
            RepId repId,
            int rootRevId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            var resolver = new TreeResolver(orgId, repId, storageFiles,
                      seidCache, childItemIndexCache, revisionIndexCache,
                      itemNameCache, treeCache, transactions);
            try
            {
                return Read(repId, rootRevId, resolver);
            }
            finally
            {
                resolver.Dispose();
            }
        }

        /// <summary>
        /// All ids share one resolver, so caches, the child reader and mapped pointers are acquired
        /// at most once for the whole batch. nodes[i] is the tree for revIds[i], or null where Read
        /// finds no root for that id.
        /// </summary>
        internal static TreeNode[] ReadMany(
            uint orgId,
            RepId repId,
            int[] revIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            var resolver = new TreeResolver(orgId, repId, storageFiles,
                      seidCache, childItemIndexCache, revisionIndexCache,
                      itemNameCache, treeCache, transactions);
            try
            {
                var nodes = new TreeNode[revIds.Length];

                for (int i = 0; i < revIds.Length; i++)
                    nodes[i] = Read(repId, revIds[i], resolver);

                return nodes;
            }
            finally
            {
                resolver.Dispose();
            }
        }

        /// <summary>
        /// Returns null when rootRevId is -1 or is found in neither the committed nor the
        /// transaction revisions index. If the tree cache already resolves the root, that result is
        /// returned without any traversal. Otherwise the tree is built breadth-first and handed to
        /// the tree cache, and whatever AddCompleteTree returns is the result.
        /// </summary>
        internal static TreeNode Read(RepId repId, int rootRevId, TreeResolver resolver)
        {
            int iniTick = Environment.TickCount;

            if (!ContainsRoot(rootRevId, resolver))
                return null;

            // The root starts as a placeholder with an empty name and only its Id set. Because it
            // is the first entry of nodesToComplete, FillRevisions fills in the rest of its
            // revision info later.
            TreeNode rootNode = new TreeNode(string.Empty, new RevisionInfo());
            rootNode.RevInfo.Id = rootRevId;

            TreeNode completeTree;
            if (resolver.TryGetResolvedNodeFromCache(rootNode, out completeTree))
            {
                mLog.DebugFormat(
                    "Tree read from cache in {0} ms  (revid: {1})",
                    Environment.TickCount - iniTick,
                    rootRevId);
                return completeTree;
            }

            // checkedRevs detects a non-xlink revision that occurs twice in one tree. The root is
            // added first, so a child that points back to the root revision also raises the
            // exception.
            HashSet<long> checkedRevs = new HashSet<long>();
            checkedRevs.Add(rootRevId);

            List<TreeNode> nodesToComplete = new List<TreeNode>();
            nodesToComplete.Add(rootNode);

            // The queue gives breadth-first order. Only directories that could not be taken from
            // the cache are queued, so the number of children blocks read is limited to nodes not
            // already resolved.
            Queue<TreeNode> pendingDepth = new Queue<TreeNode>();
            pendingDepth.Enqueue(rootNode);

            ThreadSafeCache<int, long> repChildrenIndex = resolver.GetChildrenIndex();
            ChildItemReader childItemReader = resolver.GetChildItemReader();

            while (pendingDepth.Count > 0)
            {
                TreeNode nextNode = pendingDepth.Dequeue();

                long childrenBlockOffset;
                // A revision with no entry in the children index is treated as having no children
                // and is skipped.
                if (!repChildrenIndex.TryGet((int)nextNode.RevInfo.Id, out childrenBlockOffset))
                    continue;

                List<TreeNode> children = childItemReader.ReadDirectoryNodes(childrenBlockOffset);

                if (children == null || children.Count == 0)
                    continue;

                // Children are attached to the parent before the loop below names them and may
                // swap some for cached nodes.
                TreeNodeServer.SetChildren(nextNode, children);

                for (int i = 0; i < children.Count; i++)
                {
                    TreeNode child = children[i];
                    // The child's FIdAcl field carries the name offset that keys the reverse
                    // item-name cache. GetChildName throws NotSupportedException when that offset
                    // is missing, and the throw aborts the whole read.
                    child.Name = resolver.GetChildName((UInt32)child.RevInfo.FIdAcl);

                    // Xlink nodes are exempt from the duplicate check, so the same xlink revision
                    // may appear at several paths.
                    if (!XlinkTreeNode.IsXlinkNode(child))
                    {
                        if (checkedRevs.Contains(child.RevInfo.Id))
                            throw BuildRevisionLoadedTwiceException(
                                child.RevInfo.Id,
                                resolver.GetRevisionChangeset(rootRevId),
                                rootNode);

                        checkedRevs.Add(child.RevInfo.Id);
                    }

                    TreeNode latestNode;
                    // On a cache hit the child is replaced in the list and is neither completed
                    // nor queued, so its subtree is not read again.
                    if (resolver.TryGetResolvedNodeFromCache(child, out latestNode))
                    {
                        children[i] = latestNode;
                        continue;
                    }

                    nodesToComplete.Add(child);

                    // Xlinks are never descended into, even when they are directories. Plain files
                    // are completed but not queued.
                    if (!XlinkTreeNode.IsXlinkNode(child) && child.IsDirectory())
                        pendingDepth.Enqueue(child);
                }
            }

            resolver.GetChildItemReader().LogTime();

            // Revision data is filled only after the traversal ends, so all rows are read in one
            // batch instead of once per directory level.
            FillRevisions(repId, nodesToComplete, resolver);
            mLog.DebugFormat(
                "Tree read in {0} ms  (revid: {1})",
                Environment.TickCount - iniTick,
                rootRevId);

            return resolver.AddCompleteTreeToCache(rootNode);
        }

        /// <summary>
        /// Splits the path on '/'. For "/src/main.cs" the parts are "", "src" and "main.cs". Part 0
        /// is the empty text before the leading slash, which is why the loop starts at 1. Each step
        /// takes the current revision's children block and finds the child revision whose name
        /// matches the next part, using ordinal comparison that ignores case when bIgnoreCase is
        /// set. The method returns -1 as soon as a level has no children entry or no matching name.
        /// It builds its own ChildItemReader and disposes it in finally rather than using a
        /// TreeResolver.
        /// </summary>
        internal static int FindRevisionIdForPath(
            uint orgId,
            RepId repId,
            int rootRevId,
            bool bIgnoreCase,
            string cmpath,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache)
        {
            // An exact "/" returns the root without touching storage. Any other path, including
            // one with a trailing slash, goes through the split below.
            if (cmpath == "/")
                return rootRevId;

            ThreadSafeCache<int, long> repChildrenIndex =
                childItemIndexCache.GetRepositoryCache(orgId, repId);

            StringComparison comparison = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase :
                StringComparison.Ordinal;

            ChildItemReader childItemReader = ChildItemReader.Build(
                storageFiles.GetRepositoryChildItemDataFile(orgId, repId));

            try
            {
                string[] pathChunks = cmpath.Split('/');
                int currentTreeRevId = rootRevId;

                for (int i = 1; i < pathChunks.Length; i++)
                {
                    long childrenBlockOffset;
                    if (!repChildrenIndex.TryGet(currentTreeRevId, out childrenBlockOffset))
                        return -1;

                    currentTreeRevId = childItemReader.LocateChildRevIdByName(
                        childrenBlockOffset,
                        pathChunks[i],
                        comparison,
                        itemNameCache.GetRepositoryCache(orgId, repId));

                    if (currentTreeRevId == -1)
                        return -1;
                }

                return currentTreeRevId;
            }
            finally
            {
                childItemReader.Dispose();
            }
        }

        /// <summary>
        /// -1 is the "no root" result that GetValidRootRevId and FindRevisionIdForPath return. The
        /// committed index is checked first. Only if that misses is the transaction index
        /// consulted, which triggers InitializeTransactionInfo on first use.
        /// </summary>
        static bool ContainsRoot(int rootRevId, TreeResolver resolver)
        {
            if (rootRevId == -1)
                return false;

            if (resolver.GetRevisionsIndex().Contains(rootRevId))
                return true;

            return resolver.GetTransactionRevisionsIndex().ContainsKey(rootRevId);
        }

        /// <summary>
        /// The builder works out the two conflicting paths from rootNode. They are logged here
        /// before the exception is returned to the caller, which throws it.
        /// </summary>
        static Exception BuildRevisionLoadedTwiceException(
            long revId,
            int csetId,
            TreeNode rootNode)
        {
            CmRevisionLoadedTwiceOnTreeException exception =
                RevisionLoadedTwiceExceptionBuilder.Build(
                    revId, csetId, rootNode);

            mLog.ErrorFormat(
                "The revision {0} is loaded twice on cs:{1} tree on paths '{2}' and '{3}'",
                exception.RevId,
                exception.ChangesetId,
                exception.PathInConflict1,
                exception.PathInConflict2);

            return exception;
        }

        /// <summary>
        /// Sorts the collected nodes into three groups: xlinks, revisions found in the committed
        /// index, and revisions found in the transaction index. Nodes found in neither keep their
        /// RevInfo unchanged. Each offsets list is appended together with its RevisionInfo list, so
        /// entry i in one refers to the same node as entry i in the other.
        /// </summary>
        static unsafe void FillRevisions(
            RepId repId,
            List<TreeNode> nodesToComplete,
            TreeResolver resolver)
        {
            int iniTick = Environment.TickCount;

            List<long> blockOffsets = new List<long>(nodesToComplete.Count);
            List<int> xlinkOffsets = new List<int>();
            List<RevisionInfo> revisionsToResolve = new List<RevisionInfo>(nodesToComplete.Count);
            List<XlinkTreeNode> xlinksToResolve = new List<XlinkTreeNode>();

            List<long> transactionOffsets = new List<long>();
            List<RevisionInfo> transactionRevisionsToResolve = new List<RevisionInfo>();

            foreach (TreeNode node in nodesToComplete)
            {
                int nodeRevId = (int)node.RevInfo.Id;

                // For an xlink node, RevInfo.Id is used as the record offset in the xlink file.
                // The node's RevInfo is then cleared.
                if (XlinkTreeNode.IsXlinkNode(node))
                {
                    xlinkOffsets.Add(nodeRevId);
                    xlinksToResolve.Add((XlinkTreeNode)node);
                    node.RevInfo = null;
                    continue;
                }

                if (node.RevInfo == null)
                    continue;

                long blockOffset;
                // The committed index is checked first, so an id present in both indexes is read
                // from the committed revisions file.
                if (resolver.GetRevisionsIndex().TryGet(nodeRevId, out blockOffset))
                {
                    revisionsToResolve.Add(node.RevInfo);
                    blockOffsets.Add(blockOffset);
                    continue;
                }

                if (resolver.GetTransactionRevisionsIndex().TryGetValue(nodeRevId, out blockOffset))
                {
                    transactionRevisionsToResolve.Add(node.RevInfo);
                    transactionOffsets.Add(blockOffset);
                }
            }

            int it = Environment.TickCount;

            ReadAndFillTreeRevisionInfos(
                repId, blockOffsets, revisionsToResolve, resolver.GetRevisionsReadPointer());

            // When there is no transaction revisions file, the transaction index stays empty and
            // so does transactionOffsets. The possibly null pointer is therefore never
            // dereferenced.
            ReadAndFillTreeRevisionInfos(
                repId, transactionOffsets, transactionRevisionsToResolve, resolver.GetTransactionRevisionsReadPointer());

            // The count logged here covers only committed revisions, not transaction ones.
            mLog.InfoFormat(
                "  Time resolving revisions: {0} ms ({1})",
                Environment.TickCount - it,
                revisionsToResolve.Count);

            it = Environment.TickCount;

            if (xlinkOffsets.Count > 0)
            {
                List<Xlink> xlinks = XlinkReader.ReadXlinks(
                    repId, xlinkOffsets, resolver.GetRepositoryXlinkDataFile());

                // ReadXlinks returns one xlink per offset in the same order, so xlinks[i] belongs
                // to xlinksToResolve[i].
                for (int i = 0; i < xlinksToResolve.Count; i++)
                    xlinksToResolve[i].UpdateXlink(xlinks[i]);
            }

            mLog.InfoFormat(
                "  Time resolving xlinks: {0} ms ({1})",
                Environment.TickCount - it,
                xlinksToResolve.Count);

            it = Environment.TickCount;

            // Changeset fields come from one dictionary that merges committed and transaction
            // changesets, so the same lookup serves both lists.
            RevisionChangesetReader.FillChangesetRevisionsFields(
                revisionsToResolve, resolver.GetChangesetFields(), false);

            RevisionChangesetReader.FillChangesetRevisionsFields(
                transactionRevisionsToResolve, resolver.GetChangesetFields(), false);

            mLog.InfoFormat(
                "  Time reading changeset info from revisions: {0} ms ({1})",
                Environment.TickCount - it,
                revisionsToResolve.Count);

            mLog.InfoFormat(
                "Total revision calculation time: {0} ms.",
                Environment.TickCount - iniTick);
        }

        /// <summary>
        /// Each offset from the revisions index is added to the mapped base pointer. The bytes
        /// there are copied out as a RevisionRow, so every offset must point at the start of a row
        /// inside the mapped range.
        /// </summary>
        static unsafe void ReadAndFillTreeRevisionInfos(
            RepId repId,
            List<long> offsets,
            List<RevisionInfo> revisionsToResolve,
            byte* pData)
        {
            for (int i = 0; i < offsets.Count; i++)
            {
                long offset = offsets[i];

                RevisionRow data = *(RevisionRow*)((long)pData + offset);

                FillTreeRevisionInfo(repId, ref data, revisionsToResolve[i]);
            }
        }

        /// <summary>
        /// Copies a raw row into the RevisionInfo. ParentId values below -1 are stored negated and
        /// restored with Math.Abs, so -7 becomes 7 while -1 is kept as it is.
        /// </summary>
        unsafe static void FillTreeRevisionInfo(
            RepId repId,
            ref RevisionRow data,
            RevisionInfo dstRev)
        {
            dstRev.Id = data.Id;
            dstRev.RepId = repId;
            dstRev.GUID = RevisionRow.GetGuid(ref data);
            dstRev.ItemId = data.ItemId;
            dstRev.ParentId = data.ParentId < -1 ?
                Math.Abs(data.ParentId) :
                data.ParentId;
            dstRev.Changeset = data.ChangesetId;
            dstRev.Type = (EnumRevisionType)data.Type;
            dstRev.Size = data.Size;
            // fixed pins the hash buffer of the local row copy so its address can be passed to
            // GetHashFromPByte.
            fixed (byte* pHash = &data.Hash.FixedElementField)
            {
                dstRev.Hash = RevisionHash.GetHashFromPByte(pHash);
            }
        }

        /// <summary>
        /// Looks for the root in three places, in order: the changeset root cache, the repository
        /// changesets file, and the explicit transaction on this repository. A changeset counts
        /// only if it is found and complete; otherwise the method returns -1. Only a root read from
        /// the committed changesets file is stored in the cache, and a root found through the
        /// transaction is returned without caching.
        /// </summary>
        internal static int GetValidRootRevId(
            uint orgId,
            RepId repId,
            int csetId,
            StorageFiles storageFiles,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            RepositoryTreeCache csetRootCache = treeCache.GetRepositoryTreeCache(orgId, repId);
            int rootRevId;
            if (csetRootCache.TryGetChangesetRootRevision(csetId, out rootRevId))
                return rootRevId;

            FindByChangesetId condition = new FindByChangesetId(csetId);

            ChangesetRow csetData = ChangesetReader.ReadFirst(
                condition, storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (!ChangesetRow.IsEmpty(ref csetData) && csetData.IsComplete)
            {
                csetRootCache.SetChangesetRootRevision(csetId, csetData.RootRevId);
                return csetData.RootRevId;
            }

            if (!transactions.IsExplicitTransactionOnRep(repId))
                return -1;

            csetData = TransactionReader.ReadChangeset(condition, transactions.Files);

            if (ChangesetRow.IsEmpty(ref csetData) ||
                !csetData.IsComplete)
            {
                return -1;
            }

            return csetData.RootRevId;
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }

    internal class TreeResolver : IDisposable
    {
        /// <summary>
        /// These per-repository caches are null until their getter first runs. After that, the same
        /// instance is reused for the rest of the resolver's life.
        /// </summary>
        ThreadSafeCache<int, long> mRepRevisionsIndex;
        ThreadSafeCache<int, long> mRepChildrenIndex;
        ThreadSafeBidirectionalCache<string, UInt32> mRepItemNameCache;
        RepositoryTreeCache.ThreadSafeNodeByRevIdCache mRepNodeByRevIdCache;

        ChildItemReader mChildItemReader;

        Dictionary<int, RevisionChangesetReader.Fields> mChangesetFields;
        LockedStorageFile mXlinksFile;

        IMemoryMappedStorageFile mRevisionsFile;
        /// <summary>
        /// Null until GetRevisionsReadPointer acquires it. Dispose and ReleaseFiles release the
        /// read pointer only when this is non-null.
        /// </summary>
        unsafe byte* mRevisionsRawPointer = null;

        UInt32 mOrgId;
        RepId mRepId;

        StorageFiles mStorageFiles;
        SeidCache mSeidCache;
        ChildItemIndexCache mChildItemIndexCache;
        RevisionIndexCache mRevisionIndexCache;
        ItemNameCache mItemNameCache;
        TreeCache mTreeCache;
        ExplicitTransactions mTransactions;

        /// <summary>
        /// Null means transaction info has not been loaded yet. An empty dictionary means it was
        /// loaded and there is no transacted revision data for this repository.
        /// </summary>
        Dictionary<int, long> mTransactionRevisionsIndex;
        IMemoryMappedStorageFile mTransactionRevisionsFile;
        List<ChangesetRow> mTransactionCsets;
        unsafe byte* mTransactionRevisionsRawPointer;

        /// <summary>
        /// The constructor only stores its arguments. No cache, reader or file is touched until a
        /// getter is called.
        /// </summary>
        internal TreeResolver(
            UInt32 orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            ItemNameCache itemNameCache,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            mRepId = repId;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mItemNameCache = itemNameCache;
            mTreeCache = treeCache;
            mTransactions = transactions;
            mOrgId = orgId;
        }

        internal ThreadSafeCache<int, long> GetRevisionsIndex()
        {
            if (mRepRevisionsIndex == null)
                mRepRevisionsIndex = mRevisionIndexCache.GetRepositoryCache(mOrgId, mRepId);

            return mRepRevisionsIndex;
        }

        internal ThreadSafeCache<int, long> GetChildrenIndex()
        {
            if (mRepChildrenIndex == null)
                mRepChildrenIndex = mChildItemIndexCache.GetRepositoryCache(mOrgId, mRepId);

            return mRepChildrenIndex;
        }

        internal ChildItemReader GetChildItemReader()
        {
            if (mChildItemReader == null)
            {
                mChildItemReader = ChildItemReader.Build(
                    mStorageFiles.GetRepositoryChildItemDataFile(mOrgId, mRepId));
            }

            return mChildItemReader;
        }

        /// <summary>
        /// The read pointer is acquired once and reused by every later read through this resolver,
        /// until ReleaseFiles or Dispose gives it back.
        /// </summary>
        internal unsafe byte* GetRevisionsReadPointer()
        {
            if (mRevisionsRawPointer == null)
            {
                if (mRevisionsFile == null)
                    mRevisionsFile = mStorageFiles.GetRepositoryRevisionsDataFile(mOrgId, mRepId);

                long mappedSize;
                mRevisionsRawPointer = mRevisionsFile.AcquireReadPointer(out mappedSize);
            }

            return mRevisionsRawPointer;
        }

        internal Dictionary<int, long> GetTransactionRevisionsIndex()
        {
            if (mTransactionRevisionsIndex == null)
                InitializeTransactionInfo();

            return mTransactionRevisionsIndex;
        }

        /// <summary>
        /// Returns null when InitializeTransactionInfo found no transacted revisions file. The
        /// pointer is normally acquired already during that initialization.
        /// </summary>
        internal unsafe byte* GetTransactionRevisionsReadPointer()
        {
            if (mTransactionRevisionsRawPointer == null &&
                mTransactionRevisionsFile != null)
            {
                long mappedSize;
                mTransactionRevisionsRawPointer = mTransactionRevisionsFile.AcquireReadPointer(out mappedSize);
            }

            return mTransactionRevisionsRawPointer;
        }

        /// <summary>
        /// Committed changesets and the current transaction's changesets are merged before
        /// indexing. Transaction info is loaded first so that mTransactionCsets is set if a
        /// transaction exists. The result is built once and reused afterwards.
        /// </summary>
        internal Dictionary<int, RevisionChangesetReader.Fields> GetChangesetFields()
        {
            if (mChangesetFields == null)
            {
                mChangesetFields = new Dictionary<int, RevisionChangesetReader.Fields>();

                List<ChangesetRow> csets = ChangesetReader.ReadAll(
                    mStorageFiles.GetRepositoryChangesetsFile(mOrgId, mRepId));

                if (mTransactionRevisionsIndex == null)
                    InitializeTransactionInfo();

                if (mTransactionCsets != null)
                    csets.AddRange(mTransactionCsets);

                mChangesetFields = RevisionChangesetReader.IndexRevisionChangesetInfo(
                    mOrgId, mRepId, csets, mSeidCache);
            }

            return mChangesetFields;
        }

        internal LockedStorageFile GetRepositoryXlinkDataFile()
        {
            if (mXlinksFile == null)
                mXlinksFile = mStorageFiles.GetRepositoryXlinkDataFile(mOrgId, mRepId);

            return mXlinksFile;
        }

        /// <summary>
        /// Looks up the name for a stored offset in the reverse direction of the item-name cache.
        /// An unknown offset raises NotSupportedException instead of returning a placeholder name.
        /// </summary>
        internal string GetChildName(UInt32 nameOffset)
        {
            if (mRepItemNameCache == null)
                mRepItemNameCache = mItemNameCache.GetRepositoryCache(mOrgId, mRepId);

            string name;
            if (mRepItemNameCache.TryGetReverse(nameOffset, out name))
                return name;

            throw new NotSupportedException(
                string.Format("Name offset {0} not found", nameOffset));
        }

        /// <summary>
        /// Xlinks are never taken from the cache. A cached node is reused as is only when both its
        /// protection and its name, as compared by FSComparer, match the node being resolved. If
        /// the same revision is reached under a different name or protection, a new node is built
        /// from the unresolved node's name and protection, the cached revision info and the cached
        /// node's children.
        /// </summary>
        internal bool TryGetResolvedNodeFromCache(
            TreeNode unresolvedNode, out TreeNode resolvedNode)
        {
            if (XlinkTreeNode.IsXlinkNode(unresolvedNode))
            {
                resolvedNode = null;
                return false;
            }

            if (mRepNodeByRevIdCache == null)
                mRepNodeByRevIdCache = mTreeCache.GetRepositoryTreeCache(mOrgId, mRepId).GetNodeByRevIdCache();

            TreeNode cachedNode;
            if (!mRepNodeByRevIdCache.TryGetRevisionNode((int)unresolvedNode.RevInfo.Id, out cachedNode))
            {
                resolvedNode = null;
                return false;
            }

            if (unresolvedNode.ItemFSProtection == cachedNode.ItemFSProtection &&
                FSComparer.Get().IsSameName(unresolvedNode.Name, cachedNode.Name))
            {
                resolvedNode = cachedNode;
                return true;
            }

            // else, clone the cachedNode + replacing the info of the changed ones
            resolvedNode = new TreeNode(unresolvedNode.Name, cachedNode.RevInfo, unresolvedNode.ItemFSProtection);
            TreeNodeServer.SetChildren(resolvedNode, cachedNode, true);
            return true;
        }

        /// <summary>
        /// A null tree is returned unchanged. Otherwise the cache decides which node is returned.
        /// </summary>
        internal TreeNode AddCompleteTreeToCache(TreeNode tree)
        {
            if (tree == null)
                return tree;

            return mTreeCache.GetRepositoryTreeCache(mOrgId, mRepId).AddCompleteTree(tree);
        }

        /// <summary>
        /// Runs a separate search of the revisions file by revision id and returns -1 when no row
        /// matches. Here it only supplies the changeset number for the loaded-twice exception.
        /// </summary>
        internal int GetRevisionChangeset(int revId)
        {
            RevisionRow revInfo = RevisionReader.ReadFirst(
                new FindByRevisionId(revId),
                mStorageFiles.GetRepositoryRevisionsDataFile(mOrgId, mRepId));

            if (RevisionRow.IsEmpty(ref revInfo))
                return -1;

            return revInfo.ChangesetId;
        }

        /// <summary>
        /// Attempts all three releases even if an earlier one throws. Each failure is logged, and
        /// the last one is rethrown once all three have been tried. Unlike ReleaseFiles, this
        /// method does not reset the fields.
        /// </summary>
        public unsafe void Dispose()
        {
            Exception error = null;

            try
            {
                if (mRevisionsFile != null && mRevisionsRawPointer != null)
                    mRevisionsFile.ReleaseReadPointer();
            }
            catch (Exception ex)
            {
                LogDisposeError("revisions", ex);
                error = ex;
            }

            try
            {
                if (mChildItemReader != null)
                    mChildItemReader.Dispose();
            }
            catch (Exception ex)
            {
                LogDisposeError("chdilrens", ex);
                error = ex;
            }

            try
            {
                if (mTransactionRevisionsFile != null && mTransactionRevisionsRawPointer != null)
                    mTransactionRevisionsFile.ReleaseReadPointer();
            }
            catch (Exception ex)
            {
                LogDisposeError("transactions", ex);
                error = ex;
            }

            if (error != null)
                throw error;
        }

        /// <summary>
        /// Releases the mapped pointers and the child reader, then resets them to null so the next
        /// getter call acquires them again. The file objects themselves are kept. Exceptions are
        /// not caught here.
        /// </summary>
        internal unsafe void ReleaseFiles()
        {
            if (mRevisionsRawPointer != null)
            {
                mRevisionsFile.ReleaseReadPointer();
                mRevisionsRawPointer = null;
            }

            if (mChildItemReader != null)
            {
                mChildItemReader.Dispose();
                mChildItemReader = null;
            }

            if (mTransactionRevisionsRawPointer != null)
            {
                mTransactionRevisionsFile.ReleaseReadPointer();
                mTransactionRevisionsRawPointer = null;
            }
        }

        /// <summary>
        /// The index is set to an empty dictionary first, so it is non-null even when this method
        /// returns early. Data is loaded only when the current transaction is an explicit one on
        /// this repository. In that case the method reads its changesets, maps the transacted
        /// revisions file and walks fixed-size rows from offset 10, at 10, 10+StructSize and so on.
        /// Rows with a negative Id are skipped, and a later row with the same Id overwrites the
        /// earlier offset.
        /// </summary>
        unsafe void InitializeTransactionInfo()
        {
            mTransactionRevisionsIndex = new Dictionary<int, long>();

            if (mTransactions == null)
                return;

            Guid transaction = ExplicitTransactions.GetCurrentTransaction();

            if (!mTransactions.IsExplicitTransactionOnRep(
                    transaction, mRepId))
            {
                return;
            }

            mTransactionCsets = TransactionReader.ReadChangesets(mTransactions.Files);
            mTransactionRevisionsFile = mTransactions.Files.GetTransactedFile(
                transaction, TransactionFiles.ObjectType.Revision);

            if (mTransactionRevisionsFile == null)
                return;

            long mappedSize;
            mTransactionRevisionsRawPointer =
                mTransactionRevisionsFile.AcquireReadPointer(out mappedSize);

            long offset = 10;

            while (offset < mappedSize)
            {
                RevisionRow* pRow = (RevisionRow*)((long)mTransactionRevisionsRawPointer + offset);

                if (pRow->Id >= 0)
                    mTransactionRevisionsIndex[pRow->Id] = offset;

                offset += RevisionRow.StructSize;
            }
        }

        static void LogDisposeError(string fileName, Exception error)
        {
            mLog.ErrorFormat(
                "Error disposing TreeResolver {0} file: {1}{2}{3}",
                fileName,
                error.Message,
                Environment.NewLine,
                error.StackTrace);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
