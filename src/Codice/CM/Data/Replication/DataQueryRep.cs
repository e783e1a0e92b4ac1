/*
 * Reads replication data from a repository database: single objects with their GUIDs, changesets
 * on or feeding a branch, merge links, and GUID lookups by object or changeset id. GUIDs are
 * stored as two 64-bit columns, iguidhigh and iguidlow, and GUIDStorer converts between them and
 * Guid. Each public or internal method takes a connection from mDataConn for the given repository
 * and returns it in a finally block, along with any reader or command it opened. The changeset
 * list methods share GetChangesets to load rows and set owners, then FillParentGUIDs to resolve
 * each parent's GUID from the list itself before querying the database.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Security;

namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Holds no per-call state beyond the two collaborators, so the same instance can serve
    /// repeated queries against different repositories.
    /// </summary>
    public class DataQueryRep
    {
        protected static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("DataQueryRep");

        /// <summary>
        /// Supplies connections, readers and commands; anything it hands out is released through it
        /// again.
        /// </summary>
        protected DataConnection mDataConn;
        /// <summary>
        /// Used only to resolve link types by name, such as the "merge" link.
        /// </summary>
        protected IDataQuery mDataQuery;

        internal DataQueryRep(
            DataConnection dataConn, IDataQuery dataQuery)
        {
            mDataConn = dataConn;
            mDataQuery = dataQuery;
        }

        /// <summary>
        /// Loads the object row for objId, sets its GUID, then sets its owner through the
        /// repository's entry in repositorySeidCache; returns null when no object is read.
        /// </summary>
        internal RepObject GetRepObject(
            RepId repId, long objId,
            RepositorySeidCache repositorySeidCache)
        {
            RepObject repObject = null;
            CmDataReader cmreader = null;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                // The id is concatenated as a long, so the SQL text holds only digits and an
                // optional minus sign.
                cmreader = mDataConn.GetReaderFromQuery(
                    conn, "SELECT * FROM object WHERE iobjid = " + objId.ToString());

                try
                {
                    repObject = GetGUIDRepObject(repId, cmreader);

                    // In case the repobject has been deleted
                    if (repObject == null)
                        return null;
                }
                finally
                {
                    // The reader is released before CalculateRepOwner runs on the same connection,
                    // so only one reader is open on it at a time.
                    mDataConn.ReleaseReader(cmreader);
                }

                ObjectOwnerCalculator.CalculateRepOwner(
                    repositorySeidCache.GetCache(repId),
                    mDataConn,
                    conn,
                    repObject);

                return repObject;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns -1 when no object row has the given GUID, otherwise the object's iobjid.
        /// </summary>
        internal long GetObjIdFromGuid(
            RepId repId,
            Guid guid)
        {
            long nGuidHigh;
            long nGuidLow;

            // The GUID is split into the same two 64-bit halves the table stores, so the lookup is
            // an equality match on both columns.
            GUIDStorer.GuidToLongs(guid, out nGuidHigh, out nGuidLow);

            string strSql = string.Format("SELECT iobjid FROM object " +
                "WHERE iguidhigh = {0} " +
                "AND iguidlow = {1} ",
                nGuidHigh, nGuidLow);

            CmDataReader cmreader = null;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                // A missing row gives null here, which maps to -1.
                object iobj = mDataConn.ExecuteScalar(conn, strSql);
                if (iobj == null)
                    return -1;
                return Convert.ToInt64(iobj);
            }
            finally
            {
                mDataConn.ReleaseReader(cmreader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Builds a RepObject from the reader's current row; a null reader means no row and gives
        /// null.
        /// </summary>
        private RepObject GetGUIDRepObject(
            RepId repId,
            CmDataReader cmreader)
        {
            if (cmreader == null)
                return null;

            // ObjectManager fills the common fields, while the GUID is rebuilt here from its two
            // stored halves.
            RepObject repobj = (RepObject)ObjectManager.GetRepObject(repId, cmreader);
            IDataReader datareader = cmreader.Reader;

            try
            {
                long nguidH = Convert.ToInt64(datareader["iguidhigh"]);
                long nguidL = Convert.ToInt64(datareader["iguidlow"]);

                repobj.GUID = GUIDStorer.GuidFromLongs(nguidH, nguidL);

                return repobj;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in GetGUIDRepObject. {0}\n{1}\n", ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Finds the lowest completed changeset id on brId, then loads that changeset's info on the
        /// same connection; failures are logged and rethrown.
        /// </summary>
        internal ReplicatedChangesetInfo GetFirstChangesetOnBranch(
            RepId repId,
            long brId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                long csId = GetFirstChangesetIdOnBranch(conn, brId);

                return GetReplicatedChangesetInfoByNumber(conn, repId, csId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in GetFirstChangesetOnBranch. {0}\n{1}\n", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Returns -1 when the query yields no reader or when MIN finds no completed changeset and
        /// returns NULL.
        /// </summary>
        private long GetFirstChangesetIdOnBranch(
            CmConnection conn,
            long brId)
        {
            string query = string.Format("SELECT MIN(cs.ichangesetid) " +
                "FROM changeset cs " +
                "WHERE   cs.fidbranch = {0} " +
                "AND cs.scomplete = 'T'", brId);

            CmDataReader cmreader = null;
            try
            {
                cmreader = mDataConn.GetReaderFromQuery(conn, query);
                // The current row is read before any Read call, so the reader from
                // GetReaderFromQuery is treated as already positioned, with null meaning no rows.
                if (cmreader == null)
                    return -1;

                // CheckNull turns a database NULL into null, which is what MIN returns for a
                // branch without completed changesets.
                object obj = ObjectManager.CheckNull(cmreader.Reader.GetValue(0));
                if (obj == null)
                    return -1;

                return Convert.ToInt64(obj);
            }
            finally
            {
                if (cmreader != null)
                    mDataConn.ReleaseReader(cmreader);
            }
        }

        /// <summary>
        /// Joins changeset with its object row to get the full info for one changeset number; null
        /// when no row comes back.
        /// </summary>
        private ReplicatedChangesetInfo GetReplicatedChangesetInfoByNumber(
            CmConnection conn,
            RepId repId,
            long csId)
        {
            string query =
  @"SELECT  o.dtimestamp as dtimestamp,
    o.fidowner as fidowner,
    o.fidacl as fidacl,
    o.scomment as scomment,
    o.iguidhigh as iguidhigh,
    o.iguidlow as iguidlow,
    cs.iobjid as iobjid,
    cs.ichangesetid as ichangesetid,
    cs.fidbranch as fidbranch,
    cs.iparentid as iparentid,
    cs.scomplete as scomplete,
    cs.fidrootrevision as fidrootrevision 
    FROM object o, changeset cs 
    WHERE o.iobjid = cs.iobjid 
    AND cs.ichangesetid = " + csId.ToString();

            CmDataReader cmreader = null;
            try
            {
                cmreader = mDataConn.GetReaderFromQuery(conn, query);
                if (cmreader == null)
                    return null;

                return ObjectManager.GetReplicatedChangesetInfo(repId, cmreader) as
                    ReplicatedChangesetInfo;
            }
            finally
            {
                if (cmreader != null)
                    mDataConn.ReleaseReader(cmreader);
            }
        }

        /// <summary>
        /// Lists the completed changesets of brId ordered by object id, with owners and parent
        /// GUIDs filled; returns null rather than an empty array when there are none.
        /// </summary>
        internal ReplicatedChangesetInfo[] GetChangesetsOnBranch(
            RepId repId,
            long brId,
            RepositorySeidCache repositorySeidCache)
        {
            string query = string.Format(
@"SELECT  o.dtimestamp as dtimestamp,
    o.fidowner as fidowner,
    o.fidacl as fidacl,
    o.scomment as scomment,
    o.iguidhigh as iguidhigh,
    o.iguidlow as iguidlow,
    cs.iobjid as iobjid,
    cs.ichangesetid as ichangesetid,
    cs.fidbranch as fidbranch, 
    cs.iparentid as iparentid, 
    cs.scomplete as scomplete,
    cs.fidrootrevision as fidrootrevision
 FROM object o, changeset cs 
 WHERE   o.iobjid = cs.iobjid 
  AND cs.fidbranch = {0}
  AND scomplete = 'T'
ORDER BY o.iobjid ASC",
            brId);

            // Owners are set inside GetChangesets; parent GUIDs are filled afterwards because they
            // may need further queries.
            List<ReplicatedChangesetInfo> changesets = GetChangesets(repId, query, repositorySeidCache);

            if (changesets.Count == 0)
                return null;

            // Runs only on a non-empty list; parents that are themselves in the list get their
            // GUID without a database query.
            FillParentGUIDs(repId, changesets);
            return changesets.ToArray();
        }

        /// <summary>
        /// Lists completed changesets on other branches that are the direct parent of some
        /// completed changeset on brId, for example the changeset brId was started from; null when
        /// there are none.
        /// </summary>
        internal ReplicatedChangesetInfo[] GetParentChangesetsForBranch(
            RepId repId,
            long brId,
            RepositorySeidCache repositorySeidCache)
        {
            // cs0 walks the branch's own changesets and cs is the parent each one points to
            // through iparentid; the fidbranch <> condition drops parents on the same branch, so
            // only the links into the branch remain.
            string query = string.Format(
@"SELECT  o.dtimestamp as dtimestamp,
    o.fidowner as fidowner,
    o.fidacl as fidacl,
    o.scomment as scomment,
    o.iguidhigh as iguidhigh,
    o.iguidlow as iguidlow,
    cs.iobjid as iobjid,
    cs.ichangesetid as ichangesetid,
    cs.fidbranch as fidbranch,
    cs.iparentid as iparentid,
    cs.scomplete as scomplete,
    cs.fidrootrevision as fidrootrevision
FROM changeset cs0, object o, changeset cs 
WHERE   cs0.fidbranch = {0}
    AND cs0.scomplete = 'T' 
    AND cs0.iparentid = cs.ichangesetid 
 AND o.iobjid = cs.iobjid 
  AND cs.fidbranch <> {0}
  AND cs.scomplete = 'T'
ORDER BY o.iobjid ASC",
            brId);

            List<ReplicatedChangesetInfo> changesets = GetChangesets(repId, query, repositorySeidCache);

            if (changesets.Count == 0)
                return null;

            FillParentGUIDs(repId, changesets);
            return changesets.ToArray();
        }

        /// <summary>
        /// Returns merge links whose source and destination changesets both lie on brId, limited to
        /// the link type named "merge".
        /// </summary>
        internal MergeLink[] GetMergeLinksOnBranch(
            RepId repId, long brId)
        {
            LinkInfo linkInfo = mDataQuery.FindLinkByName(repId, "merge");

            string query = string.Format(
                "SELECT " +
                "cs1.ichangesetid, cs2.ichangesetid " +
                "FROM linkrealization lr " +
                "INNER JOIN changeset cs1 ON (lr.fidsourceobject = cs1.iobjid) " +
                "INNER JOIN changeset cs2 ON (lr.fiddestinationobject = cs2.iobjid) " +
                "WHERE   lr.fidlink = {1} AND " +
                "cs1.fidbranch = {0} AND " +
                "cs2.fidbranch = {0}", brId, linkInfo.Id);

            return GetMergeLinkListFromQuery(query, repId);
        }

        /// <summary>
        /// Unlike GetMergeLinksOnBranch this has no link type filter and matches links where either
        /// end is on brId.
        /// </summary>
        public MergeLink[] GetAllMergeLinks(
            RepId repId,
            long brId)
        {
            string query = string.Format(
                "SELECT " +
                "cs1.ichangesetid, cs2.ichangesetid " +
                "FROM linkrealization lr " +
                "INNER JOIN changeset cs1 ON (lr.fidsourceobject = cs1.iobjid) " +
                "INNER JOIN changeset cs2 ON (lr.fiddestinationobject = cs2.iobjid) " +
                "WHERE cs1.fidbranch = {0} OR cs2.fidbranch = {0}",
                brId);

            return GetMergeLinkListFromQuery(query, repId);
        }

        /// <summary>
        /// Returns merge links across the repository whose link realization object has a timestamp
        /// at or after from; the date goes in as a bound parameter instead of SQL text.
        /// </summary>
        public MergeLink[] GetMergeLinksOnRepository(
            RepId repId,
            DateTime from)
        {
            // The parameter name uses the provider's prefix so the same text works on each
            // backend; the query refers to it by this exact name.
            string param = mDataConn.GetParametersNamePrefix().ToString() + "dtimestamp";
            LinkInfo linkInfo = mDataQuery.FindLinkByName(repId, "merge");

            string query = string.Format(
                "SELECT " +
                "cs1.ichangesetid, cs2.ichangesetid " +
                "FROM linkrealization lr " +
                "INNER JOIN changeset cs1 ON (lr.fidsourceobject = cs1.iobjid) " +
                "INNER JOIN changeset cs2 ON (lr.fiddestinationobject = cs2.iobjid) " +
                "INNER JOIN object o ON (lr.iobjid = o.iobjid) " +
                "WHERE    o.itype = {0} AND o.dtimestamp >= {1} AND lr.fidlink = {2}",
                (int)ObjectType.LinkRealization, param, linkInfo.Id);

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                cmd.CommandText = query;
                cmd.Parameters.Clear();

                IDbDataParameter par = cmd.CreateParameter();
                par.ParameterName = param;
                // AssignTimeStamp gets the provider so the DateTime is stored in the form that
                // backend expects.
                DataParam.AssignTimeStamp(mDataConn.Provider, par, from);

                cmd.Parameters.Add(par);

                return GetMergeLinkListFromCommand(conn, cmd);
            }
            finally
            {
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Runs a query that needs no parameters and turns its two id columns into merge links;
        /// errors are logged and rethrown, and the command and connection are always released.
        /// </summary>
        private MergeLink[] GetMergeLinkListFromQuery(
            string query, RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            try
            {
                cmd.Parameters.Clear();
                cmd.CommandText = query;
                return GetMergeLinkListFromCommand(conn, cmd);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in getting merge links {0}\n{1}\n", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Column 0 becomes the source changeset id and column 1 the destination, matching the
        /// SELECT order that every caller uses; a query with no rows yields an empty array.
        /// </summary>
        private MergeLink[] GetMergeLinkListFromCommand(
            CmConnection conn,
            CmCommand command)
        {
            List<MergeLink> merges = new List<MergeLink>();

            CmDataReader cmreader = mDataConn.ExecuteReader(conn, command);
            try
            {
                while (cmreader.Read())
                {
                    MergeLink merge = new MergeLink();
                    merge.SrcCsetId = cmreader.GetIntId(0);
                    merge.DstCsetId = cmreader.GetIntId(1);
                    merges.Add(merge);
                }
            }
            finally
            {
                mDataConn.ReleaseReader(cmreader);
            }

            return merges.ToArray();
        }

        /// <summary>
        /// Looks up the changeset stored on the branch row and returns that changeset's info; null
        /// when no changeset row is read.
        /// </summary>
        internal ReplicatedChangesetInfo GetParentChangesetForEmptyBranch(
           RepId repId,
           long brId)
        {
            CmDataReader cmreader = null;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                string strSql = "SELECT ichangesetid FROM branch WHERE iobjid = " + brId.ToString();

                object obj = ObjectManager.CheckNull(mDataConn.ExecuteScalar(conn, strSql));
                long ichangesetid = -1;
                // ichangesetid stays -1 when the column is NULL or holds -1, and the next query
                // then asks for changeset -1.
                if ((obj != null) && (Convert.ToInt64(obj) != -1))
                    ichangesetid = Convert.ToInt64(obj);

                strSql =
@"SELECT  o.dtimestamp as dtimestamp,
    o.fidowner as fidowner,
    o.fidacl as fidacl,
    o.scomment as scomment,
    o.iguidhigh as iguidhigh,
    o.iguidlow as iguidlow,
    cs.iobjid as iobjid, 
    cs.ichangesetid as ichangesetid, 
    cs.fidbranch as fidbranch, 
    cs.iparentid as iparentid, 
    cs.scomplete as scomplete,
    cs.fidrootrevision as fidrootrevision
   FROM object o, changeset cs 
   WHERE o.iobjid = cs.iobjid 
   AND cs.ichangesetid = " + ichangesetid.ToString();

                cmreader = mDataConn.GetReaderFromQuery(conn, strSql);
                if (cmreader == null)
                    return null;

                return ObjectManager.GetReplicatedChangesetInfo(repId, cmreader) as
                    ReplicatedChangesetInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in GetChangesetsOnBranch. {0}\n{1}\n", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseReader(cmreader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Loads one changeset by number with the same join as GetReplicatedChangesetInfoByNumber,
        /// but on its own connection and with error logging.
        /// </summary>
        internal ReplicatedChangesetInfo GetReplicatedChangesetInfo(
            RepId repId,
            long csetId)
        {
            CmDataReader cmreader = null;
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                string strSql =
@"SELECT  o.dtimestamp as dtimestamp,
    o.fidowner as fidowner,
    o.fidacl as fidacl,
    o.scomment as scomment,
    o.iguidhigh as iguidhigh,
    o.iguidlow as iguidlow,
    cs.iobjid as iobjid,
    cs.ichangesetid as ichangesetid,
    cs.fidbranch as fidbranch, 
    cs.iparentid as iparentid, 
    cs.scomplete as scomplete,
    cs.fidrootrevision as fidrootrevision
   FROM object o, changeset cs 
   WHERE o.iobjid = cs.iobjid 
   AND cs.ichangesetid = " + csetId.ToString();

                cmreader = mDataConn.GetReaderFromQuery(conn, strSql);
                if (cmreader == null)
                    return null;

                return ObjectManager.GetReplicatedChangesetInfo(repId, cmreader) as
                    ReplicatedChangesetInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in GetChangesetsOnBranch. {0}\n{1}\n", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseReader(cmreader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Sets ParentGUID on each changeset in two passes: first from the list itself, then with
        /// one database lookup per missing parent id. Example: changesets 10, 11 and 12 with
        /// parents 5, 10 and 11 find 10 and 11 in the list, so only 5 is queried.
        /// </summary>
        private void FillParentGUIDs(RepId repId, List<ReplicatedChangesetInfo> changesets)
        {
            List<ReplicatedChangesetInfo> changesetsWithEmptyParentGUID = new List<ReplicatedChangesetInfo>();
            List<long> queryBlock = new List<long>();
            Dictionary<long, Guid> cache = new Dictionary<long, Guid>();

            // Inserting guids into cache
            foreach (ReplicatedChangesetInfo info in changesets)
            {
                // The list can hold the same changeset id twice, so ContainsKey keeps Add from
                // throwing on a duplicate.
                if (!cache.ContainsKey(info.ChangesetId))
                    cache.Add(info.ChangesetId, info.GUID);
            }

            // Searching for guids in cache. If they are not get added to queryBlock
            foreach (ReplicatedChangesetInfo info in changesets)
            {
                // A negative ParentId means the changeset has no parent, so no GUID is looked up
                // and ParentGUID is left as it is.
                if (info.ParentId < 0)
                    continue;

                // TryGetValue writes straight into the ParentGUID field, leaving Guid.Empty there
                // when the parent is not in the list.
                if (cache.TryGetValue(info.ParentId, out info.ParentGUID))
                    continue;

                changesetsWithEmptyParentGUID.Add(info);
                queryBlock.Add(info.ParentId);
            }

            // Retrieving missing guids from DB
            cache = GetGuidFromChangesetId(repId, queryBlock);

            // Filling all guids
            foreach (ReplicatedChangesetInfo info in changesetsWithEmptyParentGUID)
            {
                // Parents with no changeset row in the database keep Guid.Empty and are only
                // logged, not reported to the caller.
                if (!cache.TryGetValue(info.ParentId, out info.ParentGUID))
                    mLog.ErrorFormat("The GUID for the changeset {0} was not found", info.ParentId);
            }
        }

        /// <summary>
        /// Maps each changeset id to its object's GUID, running one parameterized query per id on a
        /// single reused command; ids with no row are left out of the result.
        /// </summary>
        private Dictionary<long, Guid> GetGuidFromChangesetId(
            RepId repId,
            List<long> csetIds)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            Dictionary<long, Guid> cache = new Dictionary<long, Guid>();

            // A single parameter object is created once and only its Value changes between runs,
            // so the command text is built just once.
            string paramId = mDataConn.GetParametersNamePrefix().ToString() + "id";

            string query = string.Format(
                "SELECT " +
"  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow " +
" FROM object o " +
" INNER JOIN changeset cs on (o.iobjid = cs.iobjid) " +
" WHERE cs.ichangesetid = {0}",
                paramId);

            try
            {
                cmd.Parameters.Clear();

                IDbDataParameter parChangeset = cmd.CreateParameter();
                parChangeset.ParameterName = paramId;

                cmd.Parameters.Add(parChangeset);
                cmd.CommandText = query;

                for (int i = 0; i < csetIds.Count; i++)
                {
                    // csetIds can repeat an id when several changesets share a parent; this skips
                    // any id already resolved.
                    if (cache.ContainsKey(csetIds[i]))
                        continue;

                    parChangeset.Value = csetIds[i];

                    CmDataReader dr = mDataConn.ExecuteReader(conn, cmd);
                    try
                    {
                        // Only the first row is read, since ichangesetid selects one changeset.
                        if (dr.Read())
                        {
                            long nGuidH = Convert.ToInt64(dr.Reader["iguidhigh"]);
                            long nGuidL = Convert.ToInt64(dr.Reader["iguidlow"]);
                            cache.Add(csetIds[i], GUIDStorer.GuidFromLongs(nGuidH, nGuidL));
                        }
                    }
                    finally
                    {
                        mDataConn.ReleaseReader(dr);
                    }
                }
            }
            finally
            {
                // Parameters are cleared before the command is handed back so the next user does
                // not inherit this binding.
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseConnection(conn);
            }

            return cache;
        }

        /// <summary>
        /// Returns one GUID per object id, in the same order as objectIds; an id with no object row
        /// gives Guid.Empty at its index, and an empty list gives an empty array with no queries
        /// run.
        /// </summary>
        internal virtual Guid[] GetGuidsFromObjectIds(
            RepId repId,
            IList<long> objectIds)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            CmCommand cmd = mDataConn.CreateCommand(conn, EnumCommandType.cmdNormal);

            Guid[] guids = new Guid[objectIds.Count];

            string paramId = mDataConn.GetParametersNamePrefix().ToString() + "id";

            string query = string.Format(
                "SELECT " +
"  o.iguidhigh as iguidhigh, o.iguidlow as iguidlow " +
" FROM object o " +
" WHERE o.iobjid = {0}",
                paramId);

            try
            {
                cmd.Parameters.Clear();

                IDbDataParameter parObject = cmd.CreateParameter();
                parObject.ParameterName = paramId;

                cmd.Parameters.Add(parObject);
                cmd.CommandText = query;

                // Unlike GetGuidFromChangesetId there is no duplicate check, because each index
                // needs its own entry even when ids repeat.
                for (int i = 0; i < objectIds.Count; i++)
                {
                    parObject.Value = objectIds[i];

                    CmDataReader dr = mDataConn.ExecuteReader(conn, cmd);
                    try
                    {
                        Guid guid = Guid.Empty;
                        if (dr.Read())
                            guid = ReadGuid(dr);

                        guids[i] = guid;
                    }
                    finally
                    {
                        mDataConn.ReleaseReader(dr);
                    }
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                mDataConn.ReleaseCommand(conn, cmd);
                mDataConn.ReleaseConnection(conn);
            }

            return guids;
        }

        /// <summary>
        /// Rebuilds a GUID from the named high and low columns of the reader's current row.
        /// </summary>
        private Guid ReadGuid(CmDataReader cmreader)
        {
            long nguidH = Convert.ToInt64(cmreader.Reader["iguidhigh"]);
            long nguidL = Convert.ToInt64(cmreader.Reader["iguidlow"]);
            return GUIDStorer.GuidFromLongs(nguidH, nguidL);
        }

        /// <summary>
        /// Loads every row of query as a ReplicatedChangesetInfo, then sets each one's owner; an
        /// empty list comes back when the query gives no reader.
        /// </summary>
        private List<ReplicatedChangesetInfo> GetChangesets(
            RepId repId,
            string query,
            RepositorySeidCache repositorySeidCache)
        {
            CmDataReader cmreader = null;
            List<ReplicatedChangesetInfo> changesets = new List<ReplicatedChangesetInfo>();

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);
            try
            {
                cmreader = mDataConn.GetReaderFromQuery(conn, query);
                if (cmreader == null)
                    return changesets;

                try
                {
                    // do-while handles the row the reader is already on before asking for the next
                    // one; starting with Read would skip the first changeset.
                    do
                    {
                        ReplicatedChangesetInfo changeset = (ReplicatedChangesetInfo)
                             ObjectManager.GetReplicatedChangesetInfo(repId, cmreader);
                        changesets.Add(changeset);
                    } while (cmreader.Reader.Read());
                }
                finally
                {
                    mDataConn.ReleaseReader(cmreader);
                }

                // Owners are set only after the reader is released, on the same connection, so the
                // two never overlap.
                foreach (ReplicatedChangesetInfo repObj in changesets)
                    ObjectOwnerCalculator.CalculateRepOwner(
                        repositorySeidCache.GetCache(repId),
                        mDataConn,
                        conn,
                        repObj);

                return changesets;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error in GetChangesetsOnBranch. {0}\n{1}\n", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }
    }
}
