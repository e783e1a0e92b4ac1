/*
 * Walks the source trees of a set of changesets and streams each revision to a replication
 * package, sending a revision once and referring to it by id after that. Init seeds a revision
 * cache from a tree; ProcessChangesetTrees then loads each changeset's root revision with one
 * reused parameterized command, skips roots already in the cache, reads the full tree through
 * DbTreeReader and visits it depth first. A new revision is cached, passed to the replicator and
 * serialized through the package writer before its children are visited; a cached one only
 * produces a reference and its subtree is not walked. The cache lives in the instance, so
 * revisions handled in one call count as already sent in later calls.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Data.Security;
using Codice.CM.Data.TreeReader;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Data.Replication
{
    internal class DbChangesetTreeFetcher
    {
        private DataConnection mDataConn;
        private SqlDataQuery mDataQuery;

        /// <summary>
        /// Records which revisions have been sent; filled by Init and by every new node visited.
        /// </summary>
        private TreeFetchRevisionCache mRevsCache = new TreeFetchRevisionCache();

        private ITreeRevisionsReplicator mReplicator;
        private PackageWriter mPackageWriter;

        internal DbChangesetTreeFetcher(
            DataConnection dataConn,
            SqlDataQuery dataQuery,
            PackageWriter packageWriter,
            ITreeRevisionsReplicator replicator)
        {
            mDataConn = dataConn;
            mDataQuery = dataQuery;
            mReplicator = replicator;
            mPackageWriter = packageWriter;
        }

        /// <summary>
        /// Seeds the cache with tree's revisions so that they are emitted as references rather than
        /// sent again; it must run before ProcessChangesetTrees for that to take effect.
        /// </summary>
        internal void Init(TreeNode tree)
        {
            mRevsCache.Initialize(tree);
        }

        /// <summary>
        /// Handles csets in list order on one connection; a changeset with no root revision id, or
        /// whose root is already cached, produces no output.
        /// </summary>
        internal void ProcessChangesetTrees(
            RepId repId,
            List<ChangesetInfo> csets,
            RepositorySeidCache repositorySeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            DbTreeReader treeReader = new DbTreeReader(repId, conn, mDataConn, mDataQuery);

            try
            {
                mLog.Debug("Reading root revision infos");
                RevisionInfo[] rootRevInfos = GetRootRevInfosForChangesets(repId, csets, conn);

                mLog.Debug("Reading trees");
                for (int i = 0; i < rootRevInfos.Length; i++)
                {
                    RevisionInfo rootRevInfo = rootRevInfos[i];
                    if (rootRevInfo == null)
                        continue;

                    // Each tree is walked as soon as it is read, so the cache entries from one
                    // changeset turn shared revisions into references for the changesets after it.
                    var tree = ReadTree(repId, rootRevInfo, treeReader, repositorySeidCache);
                    ProcessTreeNode(tree);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        private TreeNode ReadTree(
            RepId repId,
            RevisionInfo rootRevInfo,
            DbTreeReader treeReader,
            RepositorySeidCache repositorySeidCache)
        {
            var tree = treeReader.GetTree(rootRevInfo, true, repositorySeidCache);
            // The replicator is told about every tree read, including trees whose nodes all turn
            // out to be cached.
            mReplicator.NotifyNewReadTree();

            return tree;
        }

        /// <summary>
        /// Depth-first visit; a node without RevInfo is ignored together with its children.
        /// </summary>
        private void ProcessTreeNode(TreeNode node)
        {
            if (node.RevInfo == null)
                return;

            bool bIsCached = mRevsCache.IsCached(node.RevInfo);
            if (bIsCached)
            {
                // A cached revision is sent by id only, and its children are not visited, since
                // they were handled when the revision was first met.
                mReplicator.ProcessRevisionReference(node.RevInfo.Id);
                return;
            }

            // Caching happens before the children are visited, so a revision that appears again
            // lower in the same tree becomes a reference.
            mRevsCache.Cache(node.RevInfo);

            mReplicator.ProcessRevision(node.RevInfo);
            mPackageWriter.SerializeTreeNode(node);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                ProcessTreeNode(child);
        }

        /// <summary>
        /// Returns an array the same length as csets, where slot i holds the root revision of
        /// csets[i] or null when that entry is null, has RootRevId -1 or has a root that is already
        /// cached.
        /// </summary>
        private RevisionInfo[] GetRootRevInfosForChangesets(RepId repId,
            List<ChangesetInfo> csets,
            CmConnection conn)
        {
            RevisionInfo[] rootRevInfos = new RevisionInfo[csets.Count];
            if (csets.Count == 0)
                return rootRevInfos;

            string paramRootRevid = mDataConn.GetParametersNamePrefix().ToString() + "rootrev";

            string query = string.Format(
                    "SELECT " +
                    "  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem," +
                    "  r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, " +
                    "  r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset ," +
                    "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                    "  o.fidacl as fidacl ," +
                    "  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow " +
                    "  FROM revision r, object o " +
                    " WHERE o.iobjid = r.iobjid " +
                    "   AND r.iobjid = {0} ",
                    paramRootRevid);

            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);
            try
            {
                IDbDataParameter parRevid = cmd.CreateParameter();
                parRevid.ParameterName = paramRootRevid;

                cmd.Parameters.Add(parRevid);
                cmd.CommandText = query;

                for (int i = 0; i < csets.Count; i++)
                {
                    ChangesetInfo info = csets[i];
                    // RootRevId -1 marks a changeset without a root revision, so its slot stays
                    // null.
                    if ((info == null) || (info.RootRevId == -1))
                        continue;

                    parRevid.Value = info.RootRevId;

                    CmDataReader cmreader = mDataConn.ExecuteReader(conn, cmd);
                    try
                    {
                        if (!cmreader.Read())
                        {
                            // A missing root revision row is reported through CmAssert.CheckNull
                            // with the changeset id.
                            CmAssert.CheckNull(null,
                                "The root revision was not found for changeset {0}",
                                info.ChangesetId);
                        }

                        bool bSkipRevision;
                        rootRevInfos[i] = ReadRootRevision(repId, cmreader, out bSkipRevision);
                        // A cached root is dropped here so ProcessChangesetTrees never reads its
                        // tree.
                        if (bSkipRevision)
                            rootRevInfos[i] = null;
                    }
                    finally
                    {
                        cmreader.Close();
                    }
                }

                return rootRevInfos;
            }
            finally
            {
                // Parameters are cleared before the command is returned so the next user starts
                // without this binding.
                if (cmd != null)
                    cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
            }
        }

        /// <summary>
        /// Reads the revision and its GUID from the current row; the out flag is true when the
        /// cache already holds the revision.
        /// </summary>
        private RevisionInfo ReadRootRevision(
            RepId repId,
            CmDataReader cmreader,
            out bool bAlreadyExists)
        {
            RevisionInfo rootrevision = (RevisionInfo)ObjectManager
                .GetRevisionInfo(repId, cmreader, true);

            Guid guid = GuidReader.ReadGuid(cmreader.Reader);
            rootrevision.GUID = guid;

            bAlreadyExists = mRevsCache.IsCached(rootrevision);

            return rootrevision;
        }

        private static readonly LogWrapper.ILog mLog =
            LogWrapper.LogManager.GetLogger("Replication");
    }

    /// <summary>
    /// Rebuilds a GUID from its two stored 64-bit halves, either by column name or by column
    /// position.
    /// </summary>
    internal static class GuidReader
    {
        internal static Guid ReadGuid(IDataReader reader)
        {
            long nguidH = Convert.ToInt64(reader["iguidhigh"]);
            long nguidL = Convert.ToInt64(reader["iguidlow"]);

            return GUIDStorer.GuidFromLongs(nguidH, nguidL);
        }

        /// <summary>
        /// The index overload reads the columns with GetInt64, so both must hold 64-bit integers,
        /// while the name overload converts whatever value it gets.
        /// </summary>
        internal static Guid ReadGuid(CmDataReader cmreader, int highindex, int lowindex)
        {
            long nguidH = cmreader.Reader.GetInt64(highindex);
            long nguidL = cmreader.Reader.GetInt64(lowindex);

            return GUIDStorer.GuidFromLongs(nguidH, nguidL);
        }
    }
}
