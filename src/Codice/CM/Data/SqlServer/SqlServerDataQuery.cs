/*
 * Answers batched lookups against a SQL Server repository database: GUIDs to object ids, branches,
 * changesets, labels, branch names, revisions, review assignees and usage counts. Most public
 * methods return an empty result for empty input, get a repository connection, and release it in a
 * finally block. Most of them then compare the input size with the configured IN-clause limit.
 * Small inputs are inlined into an IN (...) list. Larger ones are bulk-copied into a temporary
 * table that is joined in the query and dropped in a finally block on the same connection. Each
 * reader is released before its connection, and owner calculation for branches, changesets and
 * revisions runs only after the rows have been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data.ReadRevisions;
using Codice.CM.Data.Replication;
using Codice.CM.Data.Security;
using Codice.CM.Data.TreeReader;
using Codice.CM.Data.TreeReader.Cache.Local;
using Codice.CM.Server;

namespace Codice.CM.Data.SqlServer
{
    /// <summary>
    /// Works only on a SqlServerDataConnection: every temporary-table path casts mDataConn to that
    /// type to name and drop its tables. The inherited fields mDataConn, mTreeNodeReader,
    /// mDataQueryRep, mTriggerReader and mRepositorySeidCache are set in the public constructor and
    /// shared by all queries here.
    /// </summary>
    internal class SqlServerDataQuery : SqlDataQuery
    {
        /// <summary>
        /// One bulk copier is shared by this object and the SqlServerDataQueryRep built in the
        /// constructor, and it is passed to every temporary-table build.
        /// </summary>
        protected BulkCopier mBulkCopier;
        /// <summary>
        /// Only the name-based temporary-table builders (short label names and branch names)
        /// receive this manager; the id and GUID builders do not.
        /// </summary>
        protected DataManager mDataManager;

        /// <summary>
        /// ReadGuidTableFromTmpTable reads the columns by position, so their order (iobjid, type,
        /// iguidhigh, iguidlow) must stay as written. {0} is replaced with the temporary table
        /// name, and both GUID halves must match for a row to join.
        /// </summary>
        const string READ_GUID_TABLE_QUERY_TMP =
            "SELECT o.iobjid as iobjid, o.itype as type, " +
            " o.iguidhigh as iguidhigh, o.iguidlow as iguidlow " +
            "  FROM object o, {0} t " +
            " WHERE o.iguidhigh = t.iguidhigh " +
            "  AND o.iguidlow = t.iguidlow";

        /// <summary>
        /// mDataConn is assigned first because the tree node reader, the bulk copier and the
        /// SqlServerDataQueryRep all take it. The bulk copier must exist before the
        /// SqlServerDataQueryRep is created, since that object receives it.
        /// </summary>
        internal SqlServerDataQuery(
            DataConnection dataConn,
            DataManager dataManager,
            IRepositoryQuery repositoryQuery,
            TriggerReader triggerReader,
            RepositorySeidCache repositorySeidCache)
        {
            mDataConn = dataConn;
            mDataManager = dataManager;
            mTreeNodeReader = new TreeNodeReader(mDataConn, this);
            mBulkCopier = new BulkCopier(mDataConn);
            mDataQueryRep = new SqlServerDataQueryRep(mDataConn, this, mBulkCopier);
            mTriggerReader = triggerReader;
            mRepositorySeidCache = repositorySeidCache;
        }

        /// <summary>
        /// Leaves every field unset, so any subclass using this constructor must assign the
        /// connection, bulk copier and caches itself before any query runs.
        /// </summary>
        protected SqlServerDataQuery()
        {
        }

        /// <summary>
        /// Maps each requested GUID to its object id, using the sign convention explained in
        /// ReadGuidTableFromTmpTable. GUIDs with no object row are absent from the dictionary. An
        /// empty list returns at once without opening a connection.
        /// </summary>
        public override Dictionary<System.Guid, long> GetGuidTable(RepId repId, List<System.Guid> guids)
        {
            if (guids.Count == 0)
                return new Dictionary<Guid, long>();

            // The comparison is >=. With a configured minimum of 100, a list of 100 GUIDs goes
            // through the temporary table and a list of 99 is resolved one by one by the base
            // implementation.
            if (UseTmpTableForReadGuids(guids.Count))
                return ReadGuidTableFromTmpTable(repId, guids);

            return GetGuidTableOneByOne(repId, guids);
        }

        /// <summary>
        /// Returns the branches whose object ids are listed. A null or empty list yields an empty
        /// list without touching the database. Ids with no branch row are simply missing, and the
        /// order follows whatever the query returns.
        /// </summary>
        public override List<BranchInfo> GetBranchInfos(RepId repId, List<long> objIds)
        {
            if (objIds == null || objIds.Count == 0)
                return new List<BranchInfo>(0);

            List<BranchInfo> theBranchInfos;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // The same config limit and count rule decides every IN-or-temporary-table choice
                // in this class, so changing the limit moves all of these lookups between the two
                // query shapes together.
                theBranchInfos = InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(), objIds.Count) ?
                        GetBranchesFromInClause(conn, repId, objIds) :
                        GetBranchesFromTmpTable(conn, repId, objIds);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
            // Branch names are resolved only after the connection has been released. This instance
            // is passed in, so the resolver can query back through these methods.
            BranchNameResolver.ResolveBranchNames(repId, theBranchInfos, this);
            return theBranchInfos;
        }

        /// <summary>
        /// Same shape as GetBranchInfos but for changesets by object id, and with no
        /// name-resolution step afterwards.
        /// </summary>
        public override List<ChangesetInfo> GetChangesets(RepId repId, List<long> objIds)
        {
            if (objIds == null || objIds.Count == 0)
                return new List<ChangesetInfo>(0);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                // Returning from inside the try still runs the finally block, so the connection is
                // released on both paths and when an exception is thrown.
                if (InClauseBuilder.UseInClause(mDataConn.Config.ConfigParams.GetInClauseLimit(), objIds.Count))
                    return GetChangesetsFromInClause(conn, repId, objIds);

                return GetChangesetsFromTmpTable(conn, repId, objIds);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the subset of the given names that exist as rows in the marker table. The list
        /// is read through Count directly, so it must not be null, unlike the id lists of
        /// GetBranchInfos and GetChangesets.
        /// </summary>
        public override List<string> GetExistingLabelsNames(
            RepId repId, List<string> names)
        {
            if (names.Count == 0)
                return new List<string>(0);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(), names.Count))
                    return GetExistingLabelsNamesFromInClause(conn, names);

                return GetExistingLabelsNamesFromTmpTable(conn, names);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns which (name, parent branch id) pairs already exist. The result is built from new
        /// BranchName objects read from the rows, not from the instances passed in, and both paths
        /// require the name and the parent to match.
        /// </summary>
        public override List<BranchName> GetExistingBranchesNames(
            RepId repId, List<BranchName> names)
        {
            if (names.Count == 0)
                return new List<BranchName>(0);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(), names.Count))
                    return GetExistingBranchesNamesFromInClause(conn, names);

                return GetExistingBranchesNamesFromTmpTable(conn, names);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Loads the id, parent id and name of each listed branch. The results feed the branch name
        /// resolver used by GetBranchInfos.
        /// </summary>
        public override List<IBranchNameResolverData>
            GetBranchNameResolverDatas(RepId repId, ICollection<long> brIds)
        {
            if (brIds.Count == 0)
                return new List<IBranchNameResolverData>(0);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(), brIds.Count))
                    return GetBrancheNameResolverDatasFromInClause(conn, brIds);

                return GetBrancheNameResolverDatasFromTmpTable(conn, brIds);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Matches the changeset number column ichangesetid, not the object id that GetChangesets
        /// uses. The same numeric value can therefore find a different changeset through each
        /// method.
        /// </summary>
        public override List<ChangesetInfo> FindChangesetsByNumber(
            RepId repId, ICollection<long> csetIds)
        {
            if (csetIds.Count == 0)
                return new List<ChangesetInfo>(0);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(), csetIds.Count))
                    return FindChangesetsByNumberFromInClause(conn, repId, csetIds);

                return FindChangesetsByNumberFromTmpTable(conn, repId, csetIds);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Fills the supplied dictionary in place instead of returning a result. The
        /// IN-or-temporary-table decision is delegated to ReadRevisionFromIn, which receives the
        /// whole dictionary rather than just a count.
        /// </summary>
        internal override void ReadRevisionInfos(
            RepId repId, Dictionary<long, RevisionInfo> readRevInfos)
        {
            if (readRevInfos.Count == 0)
                return;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (ReadRevisionFromIn.UseInClauseForReadRevisions(
                        mDataConn.Config.ConfigParams.GetInClauseLimit(), readRevInfos))
                {
                    // This return skips the temporary-table path. The outer finally still releases
                    // the connection.
                    ReadRevisionFromIn.Read(conn, repId, readRevInfos, mDataConn);
                    return;
                }

                ReadRevisionsFromTmpTable(conn, repId, readRevInfos);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// With two or more ids, the result has the same length and order as revIds, with null
        /// wherever a revision was not found. For example, revIds [7, 3, 7] with only 7 found gives
        /// [rev7, null, rev7], and both 7 entries refer to the same object. Zero or one id is left
        /// to the base implementation.
        /// </summary>
        public override List<RevisionInfo> GetRevisionInfos(RepId repId, List<long> revIds)
        {
            if (revIds.Count <= 1)
                return base.GetRevisionInfos(repId, revIds);

            Dictionary<long, RevisionInfo> indexedRevisions = GetIndexedRevisionInfos(repId, revIds);

            List<RevisionInfo> theRevisions = new List<RevisionInfo>(revIds.Count);
            foreach(long aRevId in revIds)
            {
                RevisionInfo loadedRevision;

                // Keeping a null entry for a missing id is what makes index i of the result always
                // correspond to revIds[i].
                if (!indexedRevisions.TryGetValue(aRevId, out loadedRevision))
                    loadedRevision = null;

                theRevisions.Add(loadedRevision);
            }

            return theRevisions;
        }

        /// <summary>
        /// Gets five counts in a single round trip. Each SELECT yields one row, read back in order.
        /// UNION ALL is needed rather than UNION, because UNION would merge rows with equal counts
        /// and shift every later value into the wrong property.
        /// </summary>
        public override RepositoryUsageStats GetRepositoryUsage(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // The fifth SELECT counts only revisions whose isize exceeds 104857600 bytes (100
                // * 1024 * 1024). That row fills FilesOver100MBCount.
                string theQuery =
                    "SELECT COUNT(b.iobjid) as usage FROM branch b " +
                    "UNION ALL " +
                    "SELECT COUNT(c.iobjid) as usage FROM changeset c " +
                    "UNION ALL " +
                    "SELECT COUNT(o.iobjid) as usage FROM object o " +
                    "UNION ALL " +
                    "SELECT COUNT(r.iobjid) as usage FROM revision r " +
                    "UNION ALL " +
                    "SELECT COUNT(iobjid) as usage FROM revision " +
                    " WHERE isize > " + 104857600.ToString();
                CmDataReader theReader = mDataConn.ExecuteReader(conn, theQuery);

                try
                {
                    RepositoryUsageStats theStats = new RepositoryUsageStats();

                    // These five calls must stay in the same order as the SELECTs in the query,
                    // since each call consumes exactly one row.
                    theStats.BranchesCount = GetNextUsageCount(theReader);
                    theStats.ChangesetsCount = GetNextUsageCount(theReader);

                    theStats.ObjectsCount = GetNextUsageCount(theReader);
                    theStats.RevisionsCount = GetNextUsageCount(theReader);

                    theStats.FilesOver100MBCount = GetNextUsageCount(theReader);

                    return theStats;
                }
                finally
                {
                    // The reader is released in the inner finally, before the outer finally
                    // releases the connection it was opened on.
                    mDataConn.ReleaseReader(theReader);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns the subset of revIds that exist in the revision table. Zero or one id is handled
        /// by the base implementation. Duplicate ids collapse because the result is a set.
        /// </summary>
        public override HashSet<long> GetExistingRevisions(
            RepId repId,
            IList<long> revIds)
        {
            if (revIds.Count <= 1)
                return base.GetExistingRevisions(repId, revIds);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (InClauseBuilder.UseInClause(mDataConn.Config.ConfigParams.GetInClauseLimit(), revIds.Count))
                    return GetExistingRevisionsFromInClause(conn, repId, revIds);

                return GetExistingRevisionsFromTmpTable(conn, repId, revIds);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns, for each item, the changeset of its most recent revision. An empty array
        /// returns at once. Items without any revision produce no entry.
        /// </summary>
        internal override List<LastItemNameResolver.LastItemCset>
            GetLastCsetForItems(RepId repId, long[] itemIds)
        {
            if (itemIds.Length == 0)
                return new List<LastItemNameResolver.LastItemCset>(0);

            // Duplicates are removed before querying. The limit check then uses the distinct
            // count, so [5, 5, 9] counts as 2 ids and each id is sent only once.
            HashSet<long> itemIdSet = new HashSet<long>(itemIds);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(), itemIdSet.Count))
                    return GetLastCsetForItemsFromInClause(conn, itemIdSet);

                return GetLastCsetForItemsFromTmpTable(conn, itemIdSet);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Sets FIdAssignee on each review in place from the reviewuser table, or to -1 when the
        /// review has no row there. Zero or one review is handled by the base implementation.
        /// </summary>
        internal override void FillReviewAssigneeId(
            RepId repId, List<ReviewInfo> reviews)
        {
            if (reviews.Count <= 1)
            {
                base.FillReviewAssigneeId(repId, reviews);
                return;
            }

            // Reviews that share an id contribute one lookup key, and each of them receives the
            // same assignee afterwards.
            HashSet<long> reviewIds = new HashSet<long>();
            foreach(ReviewInfo aReview in reviews)
                reviewIds.Add(aReview.Id);

            Dictionary<long, long> assigneeByReviewId = GetAssigneeByReviewId(
                repId, reviewIds);

            foreach(ReviewInfo aReview in reviews)
            {
                // TryGetValue writes straight into the field and stores 0 on a miss. The next line
                // then replaces that 0 with -1.
                if (!assigneeByReviewId.TryGetValue(aReview.Id, out aReview.FIdAssignee))
                    aReview.FIdAssignee = -1;
            }
        }

        /// <summary>
        /// Opens and releases its own connection and picks the IN-clause or temporary-table query
        /// from the number of distinct review ids.
        /// </summary>
        Dictionary<long, long> GetAssigneeByReviewId(
            RepId repId, HashSet<long> reviewIds)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                if (InClauseBuilder.UseInClause(
                    mDataConn.Config.ConfigParams.GetInClauseLimit(), reviewIds.Count))
                    return GetAssigneeByReviewIdFromInClause(conn, reviewIds);

                return GetAssigneeByReviewIdFromTmpTable(conn, reviewIds);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Inlines the review ids into an IN list on reviewuser.fidreview.
        /// </summary>
        Dictionary<long, long> GetAssigneeByReviewIdFromInClause(
            CmConnection conn, HashSet<long> reviewIds)
        {
            string theQuery = string.Format(
                "SELECT fidreview, fiduser " +
                "  FROM reviewuser " +
                " WHERE fidreview IN ({0})",
                InClauseBuilder.GetInClause(reviewIds));

            return GetAssigneeByReviewIdFromQuery(conn, theQuery);
        }

        /// <summary>
        /// Bulk-copies the review ids into a temporary table and joins reviewuser on its iobjid
        /// column. The table is dropped in the finally block on the same connection whether or not
        /// the read succeeds.
        /// </summary>
        Dictionary<long, long> GetAssigneeByReviewIdFromTmpTable(
            CmConnection conn, HashSet<long> reviewIds)
        {
            // The as cast assumes the connection object is a SqlServerDataConnection; any other
            // type would leave this call on a null reference.
            string tmpTableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn, reviewIds, tmpTableName, mDataConn, mBulkCopier);

                string theQuery = string.Format(
                    "SELECT ru.fidreview, ru.fiduser " +
                    "  FROM reviewuser ru" +
                    "          INNER JOIN {0} tmpIds ON ru.fidreview = tmpIds.iobjid ",
                    tmpTableName);

                return GetAssigneeByReviewIdFromQuery(conn, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
            }
        }

        /// <summary>
        /// Builds a review-id to user-id map from the first two columns of the query. If a review
        /// has several reviewuser rows, the indexer keeps the row read last. With no ORDER BY,
        /// which user that is depends on the order the server returns rows.
        /// </summary>
        Dictionary<long, long> GetAssigneeByReviewIdFromQuery(
            CmConnection conn, string query)
        {
            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                Dictionary<long, long> result = new Dictionary<long, long>();

                while (theReader.Read())
                {
                    result[theReader.GetIntId(0)] = theReader.GetIntId(1);
                }

                return result;
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }
        }

        /// <summary>
        /// Moves the reader one row forward and converts column 0 to uint. The result of Read is
        /// not inspected, so each call relies on the query having produced another row.
        /// </summary>
        static uint GetNextUsageCount(CmDataReader reader)
        {
            reader.Read();

            return Convert.ToUInt32(reader.Reader[0]);
        }

        /// <summary>
        /// Loads revision infos for all keys of the dictionary through a temporary table on the
        /// caller's connection. The time spent building the table is logged before the revisions
        /// are read.
        /// </summary>
        void ReadRevisionsFromTmpTable(
            CmConnection conn,
            RepId repId,
            Dictionary<long, RevisionInfo> readRevInfos)
        {
            string tmpTableName = ((SqlServerDataConnection)mDataConn).GetTmpTableName();

            try
            {
                // TickCount is a millisecond counter. It is taken before the insert so the logger
                // can measure only the temporary-table build.
                int msBeforeStart = System.Environment.TickCount;

                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    readRevInfos.Keys,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                TreeNodeReaderLogger.LogMessage(
                    "ReadPendingRevisions-TmpInsert",
                    readRevInfos.Keys.Count, msBeforeStart, repId);

                // The reader fills the RevisionInfo entries of readRevInfos through the table
                // built just above. The finally block then drops the table even if this read
                // throws.
                ReadRevisionFromTmpTable.Read(conn, repId, tmpTableName, readRevInfos, mDataConn);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
            }
        }

        /// <summary>
        /// Returns true when the number of GUIDs reaches the configured minimum for multi-field
        /// temporary tables.
        /// </summary>
        bool UseTmpTableForReadGuids(int size)
        {
            return size >= mDataConn.Config.ConfigParams.GetMultiFieldTmpTableMinSize();
        }

        /// <summary>
        /// Unlike the other temporary-table helpers, this one gets and releases its own connection.
        /// The nested try blocks make sure the table is dropped before the connection is released.
        /// </summary>
        Dictionary<System.Guid, long> ReadGuidTableFromTmpTable(
            RepId repId, ICollection<Guid> guids)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                string tmpTableName =
                    (mDataConn as SqlServerDataConnection).GetTmpTableName();

                try
                {
                    SqlServerTmpTableBuilder.BuildGuidsTmpTable(conn, guids, tmpTableName, mDataConn, mBulkCopier);

                    return ReadGuidTableFromTmpTable(conn, tmpTableName);
                }
                finally
                {
                    (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
                }
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Reads the joined rows into a GUID to id map by column position, matching the order in
        /// READ_GUID_TABLE_QUERY_TMP.
        /// </summary>
        Dictionary<System.Guid, long> ReadGuidTableFromTmpTable(
            CmConnection conn, string tmpTableName)
        {
            Dictionary<System.Guid, long> result = new Dictionary<Guid, long>();

            CmDataReader theReader = mDataConn.ExecuteReader(
                conn, string.Format(READ_GUID_TABLE_QUERY_TMP, tmpTableName));

            try
            {
                while (theReader.Read())
                {
                    long anObjId = theReader.GetIntId(0);
                    // The type column is read with GetInt16, so it must come back as a 16-bit
                    // integer.
                    short aType = theReader.Reader.GetInt16(1);
                    // GuidReader assembles one Guid from the high and low halves at columns 2 and
                    // 3.
                    System.Guid aGuid = GuidReader.ReadGuid(theReader, 2, 3);
                    // The sign of the stored id records whether the type was 0. For example,
                    // object 42 of type 0 is stored as -42, and object 42 of any other type stays
                    // 42.
                    if (aType == 0)
                        anObjId = -anObjId;

                    // The indexer is used rather than Add, so a GUID that appears on two rows
                    // keeps the last one read instead of throwing.
                    result[aGuid] = anObjId;
                }

                return result;
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }
        }

        /// <summary>
        /// Inlines the branch object ids into the IN list. It selects the same aliased columns as
        /// the temporary-table version, so ReadBranchesFromQuery gets the same shape of row from
        /// both paths.
        /// </summary>
        List<BranchInfo> GetBranchesFromInClause(CmConnection conn, RepId repId, List<long> objIds)
        {
            string theQuery=String.Format(
                "SELECT " +
                "  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, " +
                "  b.ssmart as ssmart, b.ichangesetid as ichangesetid ," +
                "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                "  o.fidacl as fidacl , o.scomment as scomment ," +
                "  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow  " +
                "FROM branch b " +
                "INNER JOIN object o ON o.iobjid = b.iobjid " +
                "WHERE b.iobjid IN ({0})", InClauseBuilder.GetInClause(objIds));

            return ReadBranchesFromQuery(conn, repId, theQuery);
        }

        /// <summary>
        /// Reads changesets by object id with the same column set as the temporary-table variant
        /// and both FindChangesetsByNumber queries, since all four share ReadChangesetsFromQuery.
        /// </summary>
        List<ChangesetInfo> GetChangesetsFromInClause(CmConnection conn, RepId repId, List<long> objIds)
        {
            string theQuery = String.Format(
                "SELECT " +
                "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                "  o.fidacl as fidacl , o.scomment as scomment ," +
                "  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ," +
                "  cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, " +
                "  cs.fidbranch as fidbranch, cs.iparentid as iparentid, " +
                "  cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision " +
                "  FROM changeset cs " +
                "    INNER JOIN object o ON o.iobjid = cs.iobjid " +
                "  WHERE cs.iobjid IN ({0})", InClauseBuilder.GetInClause(objIds));

            return ReadChangesetsFromQuery(conn, repId, theQuery);
        }

        /// <summary>
        /// Bulk-copies the ids into a temporary table and joins it on iobjid, with the same column
        /// list as the IN-clause query. The table is dropped in the finally block on the caller's
        /// connection.
        /// </summary>
        List<BranchInfo> GetBranchesFromTmpTable(
            CmConnection conn, RepId repId, List<long> objIds)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    objIds,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                string theQuery=String.Format(
                    "SELECT " +
                    "  b.iobjid as iobjid, b.sname as sname, b.fidparent as fidparent, " +
                    "  b.ssmart as ssmart, b.ichangesetid as ichangesetid ," +
                    "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                    "  o.fidacl as fidacl , o.scomment as scomment ," +
                    "  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow " +
                    "  FROM branch b " +
                    "      INNER JOIN object o ON o.iobjid = b.iobjid " +
                    "      INNER JOIN {0} tmpIds ON b.iobjid = tmpIds.iobjid ",
                    tmpTableName);

                return ReadBranchesFromQuery(conn, repId, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Temporary-table counterpart of GetChangesetsFromInClause. It joins on cs.iobjid, and the
        /// table is dropped in the finally block.
        /// </summary>
        List<ChangesetInfo> GetChangesetsFromTmpTable(
            CmConnection conn, RepId repId, List<long> objIds)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    objIds,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                string theQuery=String.Format(
                    "SELECT " +
                    "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                    "  o.fidacl as fidacl , o.scomment as scomment ," +
                    "  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ," +
                    "  cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, " +
                    "  cs.fidbranch as fidbranch, cs.iparentid as iparentid, " +
                    "  cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision " +
                    "  FROM changeset cs " +
                    "          INNER JOIN object o ON o.iobjid = cs.iobjid " +
                    "          INNER JOIN {0} tmpIds ON cs.iobjid = tmpIds.iobjid ",
                    tmpTableName);

                return ReadChangesetsFromQuery(conn, repId, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Works in two passes. All rows are turned into BranchInfo objects and the reader is
        /// released, and only then are owners calculated on the same connection. Moving the owner
        /// calculation into the read loop would issue more work on conn while the reader is still
        /// open on it.
        /// </summary>
        List<BranchInfo> ReadBranchesFromQuery(
            CmConnection conn, RepId repId, string query)
        {
            List<BranchInfo> theBranches = new List<BranchInfo>();

            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (theReader.Read())
                {
                    theBranches.Add(
                        ObjectManager.GetBranchInfo(repId, theReader));
                }
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }

            foreach(BranchInfo aBranch in theBranches)
            {
                // The SEID cache is looked up by repId once per branch and handed to the owner
                // calculator together with the still-open connection.
                ObjectOwnerCalculator.CalculateRepOwner(
                    mRepositorySeidCache.GetCache(repId),
                    mDataConn,
                    conn,
                    aBranch);
            }

            return theBranches;
        }

        /// <summary>
        /// Same two-pass pattern as ReadBranchesFromQuery. Changesets are built from the rows, the
        /// reader is released, and then each changeset gets its owner calculated on the same
        /// connection.
        /// </summary>
        List<ChangesetInfo> ReadChangesetsFromQuery(
            CmConnection conn, RepId repId, string query)
        {
            List<ChangesetInfo> theChangesets = new List<ChangesetInfo>();

            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);

            try
            {
                while (theReader.Read())
                {
                    theChangesets.Add(
                        ObjectManager.GetChangesetInfo(repId, theReader));
                }
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }

            foreach(ChangesetInfo aChangeset in theChangesets)
            {
                ObjectOwnerCalculator.CalculateRepOwner(
                    mRepositorySeidCache.GetCache(repId),
                    mDataConn,
                    conn,
                    aChangeset);
            }

            return theChangesets;
        }

        /// <summary>
        /// Inlines the label names into an IN list on marker.sname. Escaping or quoting of the
        /// names is left to InClauseBuilder.
        /// </summary>
        List<string> GetExistingLabelsNamesFromInClause(
            CmConnection conn, List<string> names)
        {
            string theQuery = String.Format(
                "SELECT m.sname " +
                "  FROM marker m " +
                " WHERE m.sname IN ({0})",
                InClauseBuilder.GetInClause(names));

            return ReadExistingLabelsNamesFromQuery(conn, theQuery);
        }

        /// <summary>
        /// Bulk-copies the names into a temporary table through the short-names builder, which also
        /// takes the data manager, and joins marker on sname.
        /// </summary>
        List<string> GetExistingLabelsNamesFromTmpTable(
            CmConnection conn, List<string> names)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildShortNamesTmpTable(
                    conn,
                    names,
                    tmpTableName,
                    mDataConn,
                    mDataManager,
                    mBulkCopier);

                string theQuery = string.Format(
                    "SELECT m.sname " +
                    "  FROM marker m " +
                    "          INNER JOIN {0} t ON m.sname = t.sname",
                    tmpTableName);

                return ReadExistingLabelsNamesFromQuery(conn, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Returns column 0 of every row as a string. The order is whatever the server returns, not
        /// the order of the requested names.
        /// </summary>
        List<string> ReadExistingLabelsNamesFromQuery(CmConnection conn, string query)
        {
            List<string> result = new List<string>();
            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (theReader.Read())
                {
                    result.Add(theReader.Reader.GetString(0));
                }
                return result;
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }
        }

        /// <summary>
        /// The IN query matches branches by name only. For example, asking for ("main", parent 3)
        /// when the database holds main under parent 3 and under parent 8 returns both rows. The
        /// filter then removes the parent 8 row, which gives the same result as the temporary-table
        /// path, where both columns are joined.
        /// </summary>
        List<BranchName> GetExistingBranchesNamesFromInClause(
            CmConnection conn, List<BranchName> names)
        {
            var existingNames = ReadExistingBranchesNamesFromQuery(
                conn, GetBranchesNamesByNameInQuery(names));

            // With nothing found there is nothing to filter, so the nested loop is skipped.
            if (existingNames.Count == 0)
                return existingNames;

            FilterExistingNamesWithDifferentParent(
                names, existingNames);

            return existingNames;
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt only shifts entries that have already been checked.
        /// The cost grows with existing rows times requested names.
        /// </summary>
        void FilterExistingNamesWithDifferentParent(
            IList<BranchName> names,
            IList<BranchName> existingNames)
        {
            for (int i = existingNames.Count - 1; i >= 0; i--)
            {
                if (!HasValidParent(existingNames[i], names))
                    existingNames.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns true only if some requested name has exactly the same Name and the same
        /// ParentBranchId. string.Equals here is an ordinal, case-sensitive comparison.
        /// </summary>
        bool HasValidParent(
            BranchName existingName,
            IList<BranchName> names)
        {
            foreach (BranchName aName in names)
            {
                if (aName.Name.Equals(existingName.Name) &&
                    aName.ParentBranchId == existingName.ParentBranchId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the query text by hand: each name is escaped and quoted, and the trailing comma
        /// is removed before the closing parenthesis. For example, the names a and o'b give IN
        /// ('a','o''b'). The list must not be empty, which GetExistingBranchesNames ensures before
        /// reaching this point.
        /// </summary>
        static string GetBranchesNamesByNameInQuery(IList<BranchName> names)
        {
            StringBuilder ret = new StringBuilder();
            ret.Append("SELECT b.sname, b.fidparent FROM branch b WHERE b.sname IN (");
            foreach (BranchName aName in names)
            {
                ret.AppendFormat("'{0}',", EscapeSqlString(aName.Name));
            }
            ret.Remove(ret.Length - 1, 1);
            ret.Append(')');
            return ret.ToString();
        }

        /// <summary>
        /// Doubles every single quote, so o'b becomes o''b. A null value returns null, which
        /// AppendFormat writes as nothing, so that name ends up as ''.
        /// </summary>
        static string EscapeSqlString(string value)
        {
            if (value == null)
                return null;

            return value.Replace("'", "''");
        }

        /// <summary>
        /// Bulk-copies the (name, parent id) pairs into a temporary table. The join on both sname
        /// and fidparent already excludes same-named branches under other parents, so no filtering
        /// pass follows.
        /// </summary>
        List<BranchName> GetExistingBranchesNamesFromTmpTable(
            CmConnection conn, List<BranchName> names)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildBranchesNamesTmpTable(
                    conn,
                    names,
                    tmpTableName,
                    mDataConn,
                    mDataManager,
                    mBulkCopier);

                string theQuery = string.Format(
                    "SELECT b.sname, b.fidparent " +
                    "  FROM branch b " +
                    "          INNER JOIN {0} t " +
                    "            ON b.sname = t.sname AND b.fidparent = t.fidparent",
                    tmpTableName);

                return ReadExistingBranchesNamesFromQuery(conn, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Builds a new BranchName from each row, with the name from column 0 and the parent id
        /// from column 1. Both queries feeding this method select those columns in that order.
        /// </summary>
        List<BranchName> ReadExistingBranchesNamesFromQuery(
            CmConnection conn, string query)
        {
            List<BranchName> result = new List<BranchName>();
            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (theReader.Read())
                {
                    BranchName aName = new BranchName();
                    aName.Name = theReader.Reader.GetString(0);
                    aName.ParentBranchId = theReader.GetIntId(1);
                    result.Add(aName);
                }
                return result;
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }
        }

        /// <summary>
        /// Selects id, parent and name in the order that GetBrancheNameResolverDatasFrom reads them
        /// by position.
        /// </summary>
        List<IBranchNameResolverData>
            GetBrancheNameResolverDatasFromInClause(CmConnection conn, ICollection<long> brIds)
        {
            string theQuery = String.Format(
                "SELECT iobjid, fidparent, sname FROM branch b WHERE b.iobjid IN ({0})",
                InClauseBuilder.GetInClause(brIds));

            return GetBrancheNameResolverDatasFrom(conn, theQuery);
        }

        /// <summary>
        /// Temporary-table variant of the branch name resolver query. It joins branch on the iobjid
        /// column of the table.
        /// </summary>
        List<IBranchNameResolverData>
            GetBrancheNameResolverDatasFromTmpTable(CmConnection conn, ICollection<long> brIds)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    brIds,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                string theQuery = string.Format(
                    "SELECT b.iobjid, b.fidparent, b.sname " +
                    "  FROM branch b " +
                    "          INNER JOIN {0} t ON b.iobjid = t.iobjid",
                    tmpTableName);

                return GetBrancheNameResolverDatasFrom(conn, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Wraps each row as a BranchNameResolver.Data from id (column 0), parent id (column 1) and
        /// name (column 2). Changing the SELECT column order in either caller would mix these
        /// values up.
        /// </summary>
        List<IBranchNameResolverData>
            GetBrancheNameResolverDatasFrom(CmConnection conn, string query)
        {
            List<IBranchNameResolverData> result = new List<IBranchNameResolverData>();
            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (theReader.Read())
                {
                    result.Add(new BranchNameResolver.Data(
                        theReader.GetIntId(0), theReader.GetIntId(1), theReader.Reader.GetString(2)));
                }
                return result;
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }
        }

        /// <summary>
        /// Same columns as the other changeset queries, but the filter is on cs.ichangesetid, so
        /// the list holds changeset numbers.
        /// </summary>
        List<ChangesetInfo> FindChangesetsByNumberFromInClause(
            CmConnection conn, RepId repId, ICollection<long> csetIds)
        {
            string theQuery=String.Format(
                "SELECT " +
                "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                "  o.fidacl as fidacl , o.scomment as scomment ," +
                "  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ," +
                "  cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, " +
                "  cs.fidbranch as fidbranch, cs.iparentid as iparentid, " +
                "  cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision " +
                "  FROM changeset cs " +
                "          INNER JOIN object o ON o.iobjid = cs.iobjid " +
                "  WHERE cs.ichangesetid IN ({0})", InClauseBuilder.GetInClause(csetIds));

            return ReadChangesetsFromQuery(conn, repId, theQuery);
        }

        /// <summary>
        /// The temporary table still uses its iobjid column, but here it holds changeset numbers,
        /// which are joined against cs.ichangesetid.
        /// </summary>
        List<ChangesetInfo> FindChangesetsByNumberFromTmpTable(
            CmConnection conn, RepId repId, ICollection<long> csetIds)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    csetIds,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                string theQuery=String.Format(
                    "SELECT " +
                    "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                    "  o.fidacl as fidacl , o.scomment as scomment ," +
                    "  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow ," +
                    "  cs.iobjid as iobjid, cs.ichangesetid as ichangesetid, " +
                    "  cs.fidbranch as fidbranch, cs.iparentid as iparentid, " +
                    "  cs.scomplete as scomplete, cs.fidrootrevision as fidrootrevision " +
                    "  FROM changeset cs " +
                    "          INNER JOIN object o ON o.iobjid = cs.iobjid " +
                    "          INNER JOIN {0} tmpIds ON cs.ichangesetid = tmpIds.iobjid ",
                    tmpTableName);

                return ReadChangesetsFromQuery(conn, repId, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Serves what it can from the local tree cache and queries the database only for the
        /// misses. For example, revIds [1, 2, 3] with only 2 cached sends [1, 3] to the database.
        /// When IsCloud1 is true, or no cache is returned, every id is read from the database.
        /// </summary>
        Dictionary<long, RevisionInfo> GetIndexedRevisionInfos(
            RepId repId, List<long> revIds)
        {
            Dictionary<long, RevisionInfo> result =
                new Dictionary<long, RevisionInfo>();

            TreeLocalCache localCache = ServerConf.Get().IsCloud1() ?
                null : TreeLocalCache.Get(mDataConn.Config, repId);

            if (localCache == null)
            {
                ReadIndexedRevisionsFromDb(repId, revIds, result);
                return result;
            }

            List<long> revIdsToQueryFromDb = new List<long>();

            foreach (long aRevId in revIds)
            {
                RevisionInfo revisionFromLocalCache = localCache.GetRevisionInfo(aRevId);

                // There where problems when a revision is found on the local cache
                // but not on the database, the changeset was null on the object, so we ask the
                // the db for the revisions that are null on the cache
                if (revisionFromLocalCache == null)
                {
                    revIdsToQueryFromDb.Add(aRevId);
                }
                else
                {
                    // Entries are keyed by the Id of the cached object. GetRevisionInfos then
                    // looks them up by the requested id.
                    result[revisionFromLocalCache.Id] = revisionFromLocalCache;
                }
            }

            // When every id was a cache hit, the list is empty and ReadIndexedRevisionsFromDb
            // returns before opening a connection.
            ReadIndexedRevisionsFromDb(repId, revIdsToQueryFromDb, result);
            
            return result;
        }

        /// <summary>
        /// Adds database-loaded revisions to the dictionary it is given. Entries already there are
        /// only overwritten for ids returned by the query.
        /// </summary>
        void ReadIndexedRevisionsFromDb(
            RepId repId, List<long> revIds,
            Dictionary<long, RevisionInfo> indexedRevisions)
        {
            if(revIds.Count == 0)
                return;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                if (InClauseBuilder.UseInClause(mDataConn.Config.ConfigParams.GetInClauseLimit(), revIds.Count))
                {
                    ReadIndexedRevisionInfosFromInClause(conn, repId, revIds, indexedRevisions);
                    return;
                }

                ReadIndexedRevisionInfosFromTmpTable(conn, repId, revIds, indexedRevisions);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Inlines the revision ids into an IN list and selects the revision and object columns
        /// that ObjectManager.GetRevisionInfo reads.
        /// </summary>
        void ReadIndexedRevisionInfosFromInClause(CmConnection conn, RepId repId,
            List<long> revIds, Dictionary<long, RevisionInfo> indexedRevisions)
        {
            string theQuery = string.Format(
                "SELECT  " +
                "  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem, " +
                "  r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, " +
                "  r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset , " +
                "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                "  o.fidacl as fidacl  " +
                "FROM revision r " +
                "  INNER JOIN object o ON o.iobjid = r.iobjid " +
                " WHERE r.iobjid IN ({0})", InClauseBuilder.GetInClause(revIds));

            ReadIndexedRevisionInfosFromQuery(conn, repId, theQuery, indexedRevisions);
        }

        /// <summary>
        /// Temporary-table version of the revision query with the same column list, joined on
        /// r.iobjid. The table is dropped in the finally block.
        /// </summary>
        void ReadIndexedRevisionInfosFromTmpTable(
            CmConnection conn, RepId repId,
            List<long> revIds, Dictionary<long, RevisionInfo> indexedRevisions)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    revIds,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                string theQuery=String.Format(
                    "SELECT  " +
                    "  r.iobjid as iobjid, r.isize as isize, r.fiditem as fiditem, " +
                    "  r.fidparentrevision as fidparentrevision, r.fidbranch as fidbranch, " +
                    "  r.shash as shash, r.itype as itype, r.fidchangeset as fidchangeset , " +
                    "  o.dtimestamp as dtimestamp, o.fidowner as fidowner, " +
                    "  o.fidacl as fidacl  " +
                    "  FROM revision r " +
                    "          INNER JOIN object o ON o.iobjid = r.iobjid " +
                    "          INNER JOIN {0} tmpIds ON r.iobjid = tmpIds.iobjid ",
                    tmpTableName);

                ReadIndexedRevisionInfosFromQuery(conn, repId, theQuery, indexedRevisions);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Rows for which GetRevisionInfo returns null are skipped. The owner pass runs over the
        /// whole dictionary, cache hits included, but calculates an owner only where Owner is still
        /// null.
        /// </summary>
        void ReadIndexedRevisionInfosFromQuery(
            CmConnection conn, RepId repId,
            string query, Dictionary<long, RevisionInfo> indexedRevisions)
        {
            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (theReader.Read())
                {
                    RevisionInfo aRevisionInfo = ObjectManager.GetRevisionInfo(repId, theReader);

                    if (aRevisionInfo != null)
                        indexedRevisions[aRevisionInfo.Id] = aRevisionInfo;
                }
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }

            foreach (RevisionInfo aRevision in indexedRevisions.Values)
            {
                if (aRevision.Owner == null)
                {
                    ObjectOwnerCalculator.CalculateRepOwner(
                        mRepositorySeidCache.GetCache(repId),
                        mDataConn,
                        conn,
                        aRevision);
                }
            }
        }

        /// <summary>
        /// The subquery picks the highest revision object id per item as that item's last revision.
        /// The join back to revision then yields its changeset. For example, an item with revisions
        /// 10, 14 and 12 reports the changeset of revision 14.
        /// </summary>
        List<LastItemNameResolver.LastItemCset> GetLastCsetForItemsFromInClause(
            CmConnection conn, HashSet<long> itemIds)
        {
            string theQuery =
                "SELECT r.fiditem, r.fidchangeset " +
                "  FROM revision r " +
                "    INNER JOIN ( " +
                "      SELECT max(r_aux.iobjid) AS iobjid " +
                "        FROM revision r_aux" +
                "       WHERE r_aux.fiditem IN (" +
                    InClauseBuilder.GetInClause(itemIds) +
                ")      GROUP BY fiditem) last_rev " +
                "   ON r.iobjid = last_rev.iobjid";

            return GetLastCsetForItemsFromQuery(conn, theQuery);
        }

        /// <summary>
        /// Same last-revision query, with the item ids supplied through a joined temporary table
        /// instead of an IN list. The table name is concatenated directly into the SQL text.
        /// </summary>
        List<LastItemNameResolver.LastItemCset> GetLastCsetForItemsFromTmpTable(
            CmConnection conn, HashSet<long> itemIds)
        {
            string tmpTableName =
                (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    itemIds,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                string theQuery =
                    "SELECT r.fiditem, r.fidchangeset " +
                    "  FROM revision r " +
                    "    INNER JOIN ( " +
                    "       SELECT max(r_aux.iobjid) as iobjid " +
                    "         FROM revision r_aux " +
                    "           INNER JOIN " + tmpTableName +
                        " t ON r_aux.fiditem = t.iobjid " +
                    "       GROUP BY fiditem) last_rev " +
                    "     ON r.iobjid = last_rev.iobjid";

                return GetLastCsetForItemsFromQuery(conn, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(
                    conn, tmpTableName);
            }
        }

        /// <summary>
        /// Turns each (item id, changeset id) row into a LastItemCset in the order the rows arrive.
        /// </summary>
        List<LastItemNameResolver.LastItemCset> GetLastCsetForItemsFromQuery(
            CmConnection conn, string query)
        {
            List<LastItemNameResolver.LastItemCset> result = new List<LastItemNameResolver.LastItemCset>();

            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (theReader.Read())
                {
                    long itemId = theReader.GetIntId(0);
                    long csetId = theReader.GetIntId(1);

                    result.Add(new LastItemNameResolver.LastItemCset(itemId, csetId));
                }
                return result;
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }
        }

        /// <summary>
        /// Inlines the revision ids into an IN list and returns only the ids that have a revision
        /// row.
        /// </summary>
        HashSet<long> GetExistingRevisionsFromInClause(
            CmConnection conn,
            RepId repId,
            IList<long> revIds)
        {
            string theQuery = string.Format(
                "SELECT iobjid FROM revision WHERE iobjid IN ({0})",
                InClauseBuilder.GetInClause(revIds));

            return GetExistingRevisionsFromQuery(conn, repId, theQuery);
        }

        /// <summary>
        /// Bulk-copies the revision ids into a temporary table and returns the ones that join to a
        /// revision row. The table is dropped in the finally block on the caller's connection.
        /// </summary>
        HashSet<long> GetExistingRevisionsFromTmpTable(
            CmConnection conn,
            RepId repId,
            IList<long> revIds)
        {
            string tmpTableName = (mDataConn as SqlServerDataConnection).GetTmpTableName();

            try
            {
                SqlServerTmpTableBuilder.BuildIdsTmpTable(
                    conn,
                    revIds,
                    tmpTableName,
                    mDataConn,
                    mBulkCopier);

                string theQuery=String.Format(
                    "SELECT r.iobjid " +
                    "  FROM revision r " +
                    "          INNER JOIN {0} tmpIds ON r.iobjid = tmpIds.iobjid ",
                    tmpTableName);

                return GetExistingRevisionsFromQuery(conn, repId, theQuery);
            }
            finally
            {
                (mDataConn as SqlServerDataConnection).DropTmpTable(conn, tmpTableName);
            }
        }

        /// <summary>
        /// Collects column 0 of each row into a set, so an id returned on more than one row appears
        /// once. The reader is released before the set is returned.
        /// </summary>
        HashSet<long> GetExistingRevisionsFromQuery(
            CmConnection conn,
            RepId repId,
            string query)
        {

            HashSet<long> result = new HashSet<long>();
            CmDataReader theReader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (theReader.Read())
                {
                    result.Add(theReader.GetIntId(0));
                }
            }
            finally
            {
                mDataConn.ReleaseReader(theReader);
            }

            return result;
        }
    }
}
