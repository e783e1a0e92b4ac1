/*
 * Builds the tree of a directory revision, preferring a per-repository local cache and reading
 * child blobs from the database for anything not cached. GetTree checks the cache first; on a
 * miss, BuildTree walks the directories breadth-first, decodes each children blob into nodes, and
 * records every revision read from the database in mReadRevInfosFromDB. Those revisions are then
 * filled in by one batch query and their owners resolved, and only a tree whose owners all resolve
 * is stored in the cache. mReadRevInfosFromDB, mRootRevision and mRevIdParameter hold state for
 * one build at a time, and the timing counters are static and shared by every reader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using Codice.CM.Data.TreeReader.Cache.Local;

namespace Codice.CM.Data.TreeReader
{
    public class DbTreeReader
    {
        internal DbTreeReader(
            RepId repId,
            CmConnection conn,
            DataConnection dataConn,
            SqlDataQuery dataQuery)
        {
            mRepId = repId;
            mDataConn = dataConn;
            mConn = conn;
            mChildrenBlobber = new ChildrenBlobber();
            mChildrenReader = new ChildrenReader();
            mDataQuery = dataQuery;
            mLocalCache = TreeLocalCache.Get(dataConn.Config, repId);
        }

        public static long GetReadTreeTime()
        {
            return mPerformance.GetReadTreeTime();
        }

        internal TreeNode GetTree(
            RevisionInfo rootRevInfo,
            bool bIsFullTree,
            RepositorySeidCache repositorySeidCache)
        {
            // A null root or a non-directory revision has no children to read, so it becomes a
            // single leaf node with an empty name.
            if (!IsDirectory(rootRevInfo))
                return new TreeNode(string.Empty, rootRevInfo);

            TreeNode cachedTree = GetLocalCachedTree(
                rootRevInfo, bIsFullTree, repositorySeidCache);

            if (cachedTree != null)
                return cachedTree;

            return BuildTree(rootRevInfo, bIsFullTree, repositorySeidCache);
        }

        bool IsDirectory(RevisionInfo rootRevInfo)
        {
            return rootRevInfo != null
                && rootRevInfo.Type == EnumRevisionType.enDirectory;
        }

        TreeNode GetLocalCachedTree(
            RevisionInfo rootRevInfo,
            bool bIsFullTree,
            RepositorySeidCache repositorySeidCache)
        {
            // Whole cached trees are kept only for full-tree requests; a partial request, or a
            // miss here, falls back to a cached node with the same children.
            TreeNode result = bIsFullTree
                ? mLocalCache.GetRootTree(rootRevInfo.Id)
                : null;

            if (result != null)
                return result;

            TreeNode cachedNode = mLocalCache.GetNodeWithEqualChildren(rootRevInfo.Id);

            if (cachedNode == null)
                return null;

            // The cached node may belong to another revision with identical children, so a new
            // root carrying this revision's info takes a copy of those children.
            result = new TreeNode(string.Empty, rootRevInfo);
            TreeNodeServer.SetChildren(result, cachedNode, true);

            // A root taken from the cache may not have its owner resolved yet, so it is resolved
            // here; the tree is returned whether or not that succeeds.
            if (result != null && rootRevInfo.Owner == null)
                DoResolveSeid(rootRevInfo, repositorySeidCache);

            return result;
        }

        TreeNode BuildTree(
            RevisionInfo rootRevInfo,
            bool bIsFullTree,
            RepositorySeidCache repositorySeidCache)
        {
            try
            {
                // Kept for ResolveSeids and for the duplicate-revision exception, which needs the
                // changeset of the tree being built.
                mRootRevision = rootRevInfo;

                TreeNode result = new TreeNode(string.Empty, rootRevInfo);

                ReadTree(result);

                // This order matters: ReadTree has to register every revision read from the
                // database first, so this single batch query can fill them all in before their
                // owners are resolved.
                ReadPendingRevisionInfos();

                bool bAllSeidsResolved = ResolveSeids(repositorySeidCache);

                if (!bAllSeidsResolved)
                {
                    mLog.ErrorFormat(
                        "The tree will not be cached because it cannot resolve every seid");
                    // A tree with unresolved owners is still returned to the caller but kept out
                    // of the cache, so a later request reads it again.
                    return result;
                }

                return StoreOnLocalCache(result, bIsFullTree);
            }
            finally
            {
                // The map of revisions read in this build is emptied even when reading throws, so
                // the next build does not report false duplicates.
                mReadRevInfosFromDB.Clear();
            }
        }

        TreeNode StoreOnLocalCache(TreeNode result, bool bIsFullTree)
        {
            // For a full tree the caller gets whatever node SaveRootTree hands back, which need
            // not be the instance that was built.
            if (bIsFullTree)
                return mLocalCache.SaveRootTree(result);

            mLocalCache.SavePartialTree(result);
            return result;
        }

        void ReadTree(TreeNode result)
        {
            int ini = Environment.TickCount;

            // One command is prepared for the whole walk and reused for every directory, with only
            // mRevIdParameter changing between queries.
            CmCommand command = PrepareCommand(CHANGESET_TREE_QUERY);

            try
            {
                // Breadth-first walk: each dequeued directory takes its children either from the
                // cache or from the database, and only directories read from the database enqueue
                // their subdirectories.
                Queue<TreeNode> nodesQueue = new Queue<TreeNode>();
                nodesQueue.Enqueue(result);

                while (nodesQueue.Count > 0)
                {
                    TreeNode dirNode = nodesQueue.Dequeue();

                    // Children copied from the cache are not enqueued, so their subtrees are never
                    // read from the database.
                    if (TrySetChildrenFromLocalCache(dirNode))
                        continue;

                    SetChildrenFromDB(dirNode, command, result, nodesQueue);
                }
            }
            finally
            {
                ReleaseCommand(command);

                LogTreeReaderPerf(
                    "BuildTreeStructure", 1, ini,
                    ref mPerformance.mLoadTreeStructure);
            }
        }

        bool TrySetChildrenFromLocalCache(TreeNode node)
        {
            if (mLocalCache == null)
                return false;

            TreeNode cachedNode = mLocalCache.GetNodeWithEqualChildren(node.RevInfo.Id);

            if (cachedNode == null)
                return false;

            TreeNodeServer.SetChildren(node, cachedNode, false);
            return true;
        }

        void SetChildrenFromDB(
            TreeNode dirNode,
            CmCommand command,
            TreeNode result,
            Queue<TreeNode> nodesQueue)
        {
            // A null result means the directory has no data row, which leaves it without children.
            IList children = ReadChildrenFromDB(dirNode.RevInfo.Id, command);

            if (children == null)
                return;

            for (int i = 0; i < children.Count; i++)
            {
                TreeNode child = children[i] as TreeNode;

                // A child equal to a cached node is replaced by that shared node, which is neither
                // registered for revision loading nor walked further.
                TreeNode equalNode = mLocalCache.GetEqualNode(child);

                if (equalNode != null)
                {
                    dirNode.AddChildWithoutChecks(equalNode);
                    continue;
                }

                dirNode.AddChildWithoutChecks(child);

                TryToResolveReadedRevisionId(child, result);

                if (child.IsDirectory())
                    nodesQueue.Enqueue(child);
            }
        }

        IList ReadChildrenFromDB(long dirRevId, CmCommand command)
        {
            int ini = Environment.TickCount;

            // The shared parameter is rebound before each execution; PrepareCommand must have run
            // first, otherwise mRevIdParameter is null.
            mRevIdParameter.Value = dirRevId;

            CmDataReader reader = mDataConn.ExecuteReader(mConn, command);

            try
            {
                if (!reader.Read())
                    return null;

                mPerformance.Increment(
                    Environment.TickCount - ini,
                    ref mPerformance.mLoadChildrenBlob);

                return ReadChildrenAsTreeNodes(reader, dirRevId);
            }
            finally
            {
                // The reader is closed before returning, including on the early null return, so
                // the connection can execute the next directory's query.
                reader.Close();
            }
        }

        void TryToResolveReadedRevisionId(TreeNode child, TreeNode resultTree)
        {
            if (child.RevInfo == null)
                return;

            // A cached revision info replaces the partial one decoded from the blob, and the
            // revision is not queued for the batch load.
            RevisionInfo revInfo = mLocalCache.GetRevisionInfo(child.RevInfo.Id);

            if (revInfo != null)
            {
                child.UpdateRevisionInfo(revInfo);
                return;
            }

            // A revision read twice from the database in one build means it appears under two
            // paths, so both paths are logged and the build is aborted with an exception.
            if (mReadRevInfosFromDB.TryGetValue(child.RevInfo.Id, out revInfo))
            {
                CmRevisionLoadedTwiceOnTreeException ex =
                    RevisionLoadedTwiceExceptionBuilder.Build(
                        child.RevInfo.Id, mRootRevision.Changeset, resultTree);

                mLog.ErrorFormat(
                    "The revision {0} is loaded twice on cs:{1} tree on paths '{2}' and '{3}'",
                    ex.RevId, ex.ChangesetId, ex.PathInConflict1, ex.PathInConflict2);

                throw ex;
            }

            // Registered revisions are filled in later by ReadPendingRevisionInfos and then have
            // their owners resolved.
            mReadRevInfosFromDB.Add(child.RevInfo.Id, child.RevInfo);
        }

        IList ReadChildrenAsTreeNodes(CmDataReader cmreader, long dirRevId)
        {
            // A pooled buffer of 5 * 1024 * 1024 bytes is used, and ReadChildrenData copies at
            // most the buffer's length from the blob.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                CHILDREN_BUFFER_SIZE);

            try
            {
                int ini = Environment.TickCount;

                bool bIsCompressed;
                int dataLength = mChildrenReader.ReadChildrenData(
                    cmreader, dirRevId, buffer, out bIsCompressed);

                mPerformance.Increment(
                    Environment.TickCount - ini,
                    ref mPerformance.mLoadChildrenBlob);

                // An empty blob yields an empty list, unlike the null that ReadChildrenFromDB
                // returns when there is no row at all.
                if (dataLength == 0)
                    return new ArrayList();

                ini = Environment.TickCount;

                IList children = mChildrenBlobber.GetChildrenAsTreeNodes(
                    buffer, dataLength, bIsCompressed);

                mPerformance.Increment(
                    Environment.TickCount - ini,
                    ref mPerformance.mProcessChildrenBlob);

                return children;
            }
            finally
            {
                // The buffer goes back to the pool even when decoding throws; the returned nodes
                // must not depend on it afterwards.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        void ReadPendingRevisionInfos()
        {
            long ini = Environment.TickCount;

            // Fills in every revision info registered in mReadRevInfosFromDB in one call instead
            // of one query per revision.
            mDataQuery.ReadRevisionInfos(mRepId, mReadRevInfosFromDB);

            mPerformance.Increment(
                Environment.TickCount - ini,
                ref mPerformance.mLoadRevisions);
        }

        bool ResolveSeids(RepositorySeidCache repositorySeidCache)
        {
            int ini = Environment.TickCount;

            // The non-short-circuit & keeps resolving after a failure, so every unresolved owner
            // is logged; e.g. if the root fails, bResult stays false but every other revision is
            // still resolved.
            bool bResult = DoResolveSeid(mRootRevision, repositorySeidCache);

            foreach (RevisionInfo revInfo in mReadRevInfosFromDB.Values)
                bResult = DoResolveSeid(revInfo, repositorySeidCache) & bResult;

            LogTreeReaderPerf(
                "ResolveSeidIds", mReadRevInfosFromDB.Count, ini,
                ref mPerformance.mResolveSeidIds);

            return bResult;
        }

        bool DoResolveSeid(RevisionInfo revInfo, RepositorySeidCache repositorySeidCache)
        {
            // A null revision has no owner to resolve and counts as success.
            if (revInfo == null)
                return true;

            ObjectOwnerCalculator.CalculateRepOwner(
                repositorySeidCache.GetCache(mRepId), mDataConn, mConn, revInfo);

            // Success is judged only by whether CalculateRepOwner left an Owner on the revision.
            if (revInfo.Owner != null)
                return true;

            mLog.ErrorFormat(
                "The fidowner {0} could not be resolved", revInfo.FIdOwner);

            return false;
        }

        CmCommand PrepareCommand(string query)
        {
            CmCommand command = mDataConn.CreateCommand(mConn, EnumCommandType.cmdNormal);

            // The parameter name is the provider's prefix plus "revId" and replaces {0} in the
            // query; with an "@" prefix, for example, the filter becomes d.fidobject = @revId.
            string paramName = string.Concat(
                mDataConn.GetParametersNamePrefix().ToString(), "revId");

            mRevIdParameter = command.CreateParameter();
            mRevIdParameter.ParameterName = paramName;
            command.Parameters.Add(mRevIdParameter);

            command.CommandText = string.Format(query, paramName);

            return command;
        }

        void ReleaseCommand(CmCommand command)
        {
            // Parameters are cleared before the command goes back to the connection, so the next
            // user of the command does not inherit mRevIdParameter.
            if (command != null)
                command.Parameters.Clear();

            mDataConn.ReleaseCommand(mConn, command);
        }

        void LogTreeReaderPerf(string msg, int items, long ini, ref long val)
        {
            long elapsed = Environment.TickCount - ini;

            mLog.DebugFormat(
                "{0,-30}:\t{1,5} objects\t{2,5} ms\t(repId:{3})",
                msg, items, elapsed, mRepId);

            // The elapsed milliseconds are added to the given shared counter as well as logged.
            mPerformance.Increment(elapsed, ref val);
        }

        RepId mRepId;
        CmConnection mConn;
        DataConnection mDataConn;
        /// <summary>
        /// Created by PrepareCommand and rebound by ReadChildrenFromDB for each directory; valid
        /// only while ReadTree runs.
        /// </summary>
        IDbDataParameter mRevIdParameter;
        ChildrenBlobber mChildrenBlobber;
        ChildrenReader mChildrenReader;
        RevisionInfo mRootRevision;
        SqlDataQuery mDataQuery;
        TreeLocalCache mLocalCache;

        /// <summary>
        /// Revision id to info for every revision read from the database during the current build;
        /// used for duplicate detection and the batch load, and cleared when BuildTree ends.
        /// </summary>
        Dictionary<long, RevisionInfo> mReadRevInfosFromDB =
            new Dictionary<long, RevisionInfo>();

        const int CHILDREN_BUFFER_SIZE = 5 * 1024 * 1024;

        /// <summary>
        /// Column order must match ChildrenReader, which reads compression from index 0 and data
        /// from index 1.
        /// </summary>
        const string CHANGESET_TREE_QUERY =
            "SELECT d.icompression, d.bdata FROM revisiondata d  WHERE d.fidobject = {0}";

        static readonly ILog mLog = LogManager.GetLogger("TreeNodeReader");

        /// <summary>
        /// Static, so the counters add up across every reader and repository.
        /// </summary>
        public static TreeReaderPerformance mPerformance = new TreeReaderPerformance();
    }
}
