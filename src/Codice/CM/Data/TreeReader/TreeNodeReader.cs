/*
 * Produces TreeNode trees for a changeset, for a batch of changesets, or for a single revision,
 * optionally narrowed to a path inside the tree. Each entry point chooses between the cloud
 * readers and the database according to ServerConf.IsCloud1. The database path first asks
 * TreeLocalCache for a cached root tree. On a miss it finds the changeset's root revision with
 * SQL, walks the path one component at a time through each directory's children blob to get the
 * target revision id, loads that RevisionInfo and builds the tree with DbTreeReader. The cloud
 * path reads whole trees and then narrows them with TreePathWalker. Connections are taken per call
 * and released in finally blocks.
 */
using System;
using System.Data;

using Codice.Utils;
using Codice.Utils.Buffers;
using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.CM.Data.Security;
using Codice.CM.Data.TreeReader.Cache.Local;
using Codice.CM.Data.TreeReader.Cloud;
using Codice.CM.Server;

namespace Codice.CM.Data.TreeReader
{
    internal class TreeNodeReader
    {
#region Constructor, Destructor

        internal TreeNodeReader(DataConnection dataConn, SqlDataQuery dataQuery)
        {
            mDataConn = dataConn;
            mDataQuery = dataQuery;

        }

#endregion
#region TreeNode Sets

        /// <summary>
        /// The result array lines up with csetIds by index. Entries are null where a changeset or
        /// the path is not found.
        /// </summary>
        internal TreeNode[] GetChangesetTrees(
              RepId repId, long[] csetIds, string cmpath,
              RepositorySeidCache repositorySeidCache)
        {
            if (Codice.CM.Server.ServerConf.Get().IsCloud1())
                return GetCloudChangesetsTree(repId, csetIds, cmpath, repositorySeidCache);

            return GetDbChangesetsTree(repId, csetIds, cmpath, repositorySeidCache);
        }

#endregion

#region TreeNode

        internal TreeNode GetChangesetTree(RepId repId, long csetId, bool bIgnoreCase, string cmpath,
                RepositorySeidCache repositorySeidCache)
        {
            if (Codice.CM.Server.ServerConf.Get().IsCloud1())
                return GetCloudChangesetTree(repId, csetId, bIgnoreCase, cmpath, repositorySeidCache);

            return GetDbChangesetTree(repId, csetId, bIgnoreCase, cmpath, repositorySeidCache);
        }

        internal TreeNode GetChangesetTreeForRevision(RepId repId, RevisionInfo revInfo,
                RepositorySeidCache repositorySeidCache)
        {
            // A null revision gives null. A non-directory revision becomes a single node with an
            // empty name and needs no database access.
            if (revInfo == null)
                return null;

            if (revInfo.Type != EnumRevisionType.enDirectory)
            {
                // file
                return new TreeNode(string.Empty, revInfo);
            }

            // dir
            if (Codice.CM.Server.ServerConf.Get().IsCloud1())
                return CloudDirectoryRevisionTreeReader.Read(
                    repId, revInfo, mDataConn, repositorySeidCache);

            int iStart = Environment.TickCount;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // This passes false for bIsFullTree. The database changeset path passes true only
                // when the whole tree ("/") is requested.
                TreeNode generatedNode = GetDbChangesetTree(repId, revInfo, conn, false, repositorySeidCache);

                LogGetChangesetTree(
                    string.Format("GetRevisionTree revid:{0}", revInfo.Id),
                    repId,
                    Environment.TickCount - iStart,
                    string.Empty);

                return generatedNode;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

#endregion

#region TreeNodeSet

        TreeNode[] GetDbChangesetsTree(RepId repId, long[] csetIds, string cmpath,
            RepositorySeidCache repositorySeidCache)
        {
            // Changesets are read one after another, each with its own connection. Path names are
            // compared case-sensitively here.
            TreeNode[] trees = new TreeNode[csetIds.Length];

            for (int i = 0; i < csetIds.Length; i++)
            {
                trees[i] = GetDbChangesetTree(
                    repId, csetIds[i], false, cmpath, repositorySeidCache);
            }

            return trees;
        }

#endregion

#region TreeNode

        TreeNode GetDbChangesetTree(RepId repId, long csetId, bool bIgnoreCase, string cmpath,
            RepositorySeidCache repositorySeidCache)
        {
            // This runs before the cache lookup, so cache hits and misses both update the last
            // used changeset.
            LastUsedCsetCacheFactory.GetLastUsedCsetCache(mDataConn.Config, repId).
                UpdateLastUsedCset(mDataConn.Config, csetId);

            // Only the exact string "/" counts as the root. Paths such as "" or "/a/" go through
            // the path walk.
            bool bRootRequired = cmpath == "/";

            TreeLocalCache treeCache = TreeLocalCache.Get(mDataConn.Config, repId);
            TreeNode cachedRootTreeNode = treeCache.GetRootTreeByChangeset(csetId);

            if (cachedRootTreeNode != null)
            {
                // The cached root instance itself is returned, not a copy.
                if(bRootRequired)
                    return cachedRootTreeNode;

                //if it's dirty -> previous revison of the parent.. we don't want that, clone.
                TreeNode cachedNode = TreePathWalker.GetNodeForPath(
                    cmpath, bIgnoreCase, cachedRootTreeNode);

                // A path that is absent from the cached tree gives null.
                if (cachedNode == null)
                    return cachedNode;

                // The returned node has an empty name, like the file node built in
                // GetChangesetTreeForRevision.
                return CloneTreeNodeWithoutName(cachedNode);
            }

            // We don't want to block the cache while reading this cset, so
            // we do NOT lock here.

            int iStart = Environment.TickCount;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                RevisionInfo rootRevInfo = GetInitialRevision(
                    repId, csetId, bIgnoreCase, cmpath, conn, repositorySeidCache);

                // Null means the changeset has no complete root revision, or the path did not
                // resolve.
                if (rootRevInfo == null)
                    return null;

                // The link from changeset to root revision is saved in the cache only for
                // whole-tree requests.
                if (bRootRequired)
                    treeCache.SaveIndexRevisionForChangeset(csetId, rootRevInfo.Id);

                TreeNode resultTreeNode = GetDbChangesetTree(
                    repId, rootRevInfo, conn, bRootRequired, repositorySeidCache);

                LogGetChangesetTree(
                    string.Format("GetChangesetTree cs:{0}", csetId),
                    repId,
                    Environment.TickCount - iStart,
                    cmpath);

                return resultTreeNode;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        TreeNode CloneTreeNodeWithoutName(TreeNode node)
        {
            TreeNode clone = new TreeNode(string.Empty, node.RevInfo);

            // Xlink nodes are rebuilt as a new XlinkTreeNode that carries the source node's xlink,
            // and no children are copied for them here.
            if (XlinkTreeNode.IsXlinkNode(node))
                return new XlinkTreeNode(clone, XlinkTreeNode.GetXlink(node));

            TreeNodeServer.SetChildren(clone, node, false);
            return clone;
        }

        void LogGetChangesetTree(string msg, RepId repId, long time, string path)
        {
            // Example line: "GetChangesetTree cs:12" padded to 30 characters, then the path
            // right-aligned in 12, then the time in 5 followed by " ms" and the repository id.
            mLog.InfoFormat("{0,-30}:\t{1,12}\t{2,5} ms\t(repId:{3})",
                msg, path, time, repId);
        }

        RevisionInfo GetInitialRevision(
            RepId repId, long csetId, bool bIgnoreCase, string cmpath, CmConnection conn,
            RepositorySeidCache repositorySeidCache)
        {
            // There are two steps: first the changeset's root revision, then the revision found at
            // cmpath below it. Each step can yield null.
            RevisionInfo rootRevInfo = GetRootRevInfoOnChangeset(repId, csetId, conn, repositorySeidCache);

            if (rootRevInfo == null)
                return null;

            RevisionInfo result = GetRevisionForPath(
                repId, conn, rootRevInfo, bIgnoreCase, cmpath, repositorySeidCache);

            return result;
        }

        TreeNode GetDbChangesetTree(
            RepId repId, RevisionInfo rootRevInfo, CmConnection conn, bool bIsFullTree,
            RepositorySeidCache repositorySeidCache)
        {
            DbTreeReader dbTreeReader = new DbTreeReader(repId, conn, mDataConn, mDataQuery);
            return dbTreeReader.GetTree(rootRevInfo, bIsFullTree, repositorySeidCache);
        }

        RevisionInfo GetRevisionForPath(
            RepId repId, CmConnection conn, RevisionInfo rootRevInfo, bool bIgnoreCase, string cmpath,
            RepositorySeidCache repositorySeidCache)
        {
            // The root path needs no SQL. The root revision is already the answer.
            if (cmpath == "/")
                return rootRevInfo;

            // The same prefixed name appears both in the SQL text and on the parameter object,
            // which is how the value gets bound.
            string revIdName = mDataConn.GetParametersNamePrefix() + "revId";
            string query = "SELECT d.icompression, d.bdata" +
                           " FROM revisiondata d " +
                           " WHERE d.fidobject = " + revIdName;

            // The blobber and the reader are created once and reused for every path component.
            ChildrenBlobber blobber = new ChildrenBlobber();
            ChildrenReader childrenReader = new ChildrenReader();

            long revisionId = rootRevInfo.Id;

            CmCommand command = null;

            try
            {
                command = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

                // One parameter and one command serve every step, and only the parameter value
                // changes between queries.
                IDataParameter p = command.CreateParameter();
                p.ParameterName = revIdName;
                command.Parameters.Add(p);

                command.CommandText = query;

                // Example: "/src/lib" splits into ["", "src", "lib"]. Index 0 is the empty text
                // before the leading slash, so the walk goes from the root id to the child id
                // named "src" and then to the one named "lib". A trailing slash adds an empty
                // final name that is looked up like any other.
                string[] names = cmpath.Split('/');
                for (int i = 1; i < names.Length; i++)
                {
                    p.Value = revisionId;

                    revisionId = ReadRevisionId(
                        conn, command, revisionId, bIgnoreCase, names[i],
                        childrenReader, blobber);

                    // ReadRevisionId returns -1 when the current directory has no revisiondata
                    // row. Any -1 ends the walk with null.
                    if (revisionId == -1)
                        return null;
                }
            }
            finally
            {
                // The parameter is cleared so the released command does not keep it.
                if (command != null)
                    command.Parameters.Clear();

                mDataConn.ReleaseCommand(conn, command);
            }

            return GetRevInfoById(repId, revisionId, conn, repositorySeidCache);
        }

#endregion

#region Queries

        RevisionInfo GetRootRevInfoOnChangeset(RepId repId,
            long csetId, CmConnection conn, RepositorySeidCache repositorySeidCache)
        {
            // scomplete = 'T' limits the query to complete changesets, so an incomplete one gives
            // no row and null. The id is a long and is concatenated into the SQL text.
            string query = "SELECT " +
            " r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem," +
            " r.fidparentrevision as fidparentrevision," +
            " r.fidbranch as fidbranch," +
            " r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset" +
            " ,  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            " FROM revision r, object o, changeset cs" +
            " WHERE o.iobjid = r.iobjid" +
            "   AND r.iobjid = cs.fidrootrevision" +
            "   AND cs.ichangesetid = " + csetId +
            "  AND cs.scomplete = 'T'";

            return GetRevisionInfoForQuery(repId, query, conn, repositorySeidCache);
        }

        RevisionInfo GetRevInfoById(RepId repId, long revId, CmConnection conn,
            RepositorySeidCache repositorySeidCache)
        {
            string query = "SELECT " +
            " r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem," +
            " r.fidparentrevision as fidparentrevision," +
            " r.fidbranch as fidbranch," +
            " r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset" +
            " ,  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
            " o.fidacl as fidacl " +
            " FROM revision r, object o" +
            " WHERE o.iobjid = r.iobjid" +
            "   AND r.iobjid = " + revId;

            return GetRevisionInfoForQuery(repId, query, conn, repositorySeidCache);
        }

        RevisionInfo GetRevisionInfoForQuery(RepId repId, string query, CmConnection conn,
            RepositorySeidCache repositorySeidCache)
        {
            RevisionInfo revInfo = null;

            CmDataReader dr = mDataConn.ExecuteReader(conn, query);
            try
            {
                // Only the first row is used. With no rows, null is returned before any owner
                // calculation.
                if (!dr.Read())
                    return null;

                revInfo = ObjectManager.GetRevisionInfo(repId, dr);
            }
            finally
            {
                mDataConn.ReleaseReader(dr);
            }

            // The owner is calculated after the reader is released, on the same connection.
            ObjectOwnerCalculator.CalculateRepOwner(
                repositorySeidCache.GetCache(repId), mDataConn, conn, revInfo);

            return revInfo;
        }

        long ReadRevisionId(CmConnection conn, CmCommand command, long dirRevId, bool bIgnoreCase, string name,
            ChildrenReader childrenReader, ChildrenBlobber blobber)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, command);

            // The 5 MiB buffer comes from a shared pool and goes back in finally on every path,
            // including the -1 return.
            byte[] childrenBuff = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5 * 1024 * 1024);

            try
            {
                if (!reader.Read())
                    return -1;

                // Only the first childrenLenght bytes of the pooled buffer are valid. isCompressed
                // tells the blobber how to read them.
                int childrenLenght = childrenReader.ReadChildrenData(reader, dirRevId, childrenBuff, out bool isCompressed);

                return blobber.GetRevisionIdByName(childrenBuff, childrenLenght, bIgnoreCase, 
                    name, isCompressed);
            }
            finally
            {
                reader.Close();
                FlexibleBufferPool.Shared.ReturnBuffer(childrenBuff);
            }
        }

#endregion

#region Cloud

        TreeNode[] GetCloudChangesetsTree(
            RepId repId, long[] csetIds, string cmpath,
            RepositorySeidCache repositorySeidCache)
        {
            // After the batch read, each tree is narrowed with a case-sensitive walk. Entries
            // become null where the path is missing.
            TreeNode[] cachedTreeSet = CloudChangesetTreeReader.Read(
                repId, csetIds, mDataConn, repositorySeidCache);

            if (cmpath == "/")
                return cachedTreeSet;

            for (int c = 0; c < cachedTreeSet.Length; c++)
            {
                cachedTreeSet[c] = TreePathWalker.GetNodeForPath(cmpath, false,
                    cachedTreeSet[c]);
            }

            return cachedTreeSet;
        }

        TreeNode GetCloudChangesetTree(
            RepId repId, long csetId, bool bIgnoreCase, string cmpath,
            RepositorySeidCache repositorySeidCache)
        {
            // This path reads the full tree on every call, then walks it. It neither consults
            // TreeLocalCache nor updates the last used changeset.
            TreeNode cachedTree = CloudChangesetTreeReader.Read(
                repId, csetId, mDataConn, repositorySeidCache);

            if (cmpath == "/")
                return cachedTree;

            return TreePathWalker.GetNodeForPath(cmpath, bIgnoreCase,
                cachedTree);
        }
#endregion

        DataConnection mDataConn;
        SqlDataQuery mDataQuery;

        static readonly ILog mLog = LogManager.GetLogger("TreeNodeReader");
    }
}
