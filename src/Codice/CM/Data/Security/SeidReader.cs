/*
 * Reads SEIDs and their ids from the seid tables of the repositories database and of each
 * repository database. SeidQuery checks the given SeidCache before going to the database, and
 * SeidReader supplies static helpers that run the queries and store the ids they find in that
 * cache. A missing id is reported as -1 and a missing SEID as null. List readers leave out
 * SEIDConsts.EVERYBODY_SEID.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    internal class SeidQuery : ISeidQuery
    {
        internal SeidQuery(
            DataConnection dataConn,
            IRepositoryQuery repositoryQuery,
            IDatabaseControl databaseControl,
            IUpgradeManager upgradeManager,
            RepositorySeidCache repositorySeidCache)
        {
            mDataConn = dataConn;
            mRepositoryQuery = repositoryQuery;
            mDatabaseControl = databaseControl;
            mUpgradeManager = upgradeManager;
            mRepositorySeidCache = repositorySeidCache;
        }

        /// <summary>
        /// Merges the SEIDs from the repositories database with those from each repository database
        /// that exists and is upgraded. Duplicates are dropped by List.Contains, so each SEID
        /// appears once, in the order it was first found.
        /// </summary>
        public IList GetAllSeid()
        {
            List<SEID> ret = new List<SEID>();

            // With no repositories database, the result is empty and no repository is queried.
            if (!mDatabaseControl.RepositoriesDbExists())
                return ret;

            CmConnection conn = mDataConn.GetRepositoriesConnection();

            try
            {
                ret = GetAllSeid(conn);
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }

            List<RepId> repIdList = mRepositoryQuery.GetRepIdList();

            foreach (RepId repId in repIdList)
            {
                bool repositoryDbExists = mDatabaseControl.RepositoryDbExists(repId);
                bool isUpgraded = mUpgradeManager.IsRepositoryUpgraded(repId);

                // Repositories without a database or not yet upgraded are skipped quietly.
                if (!repositoryDbExists)
                    continue;

                if (!isUpgraded)
                    continue;

                conn = mDataConn.GetRepositoryConnection(repId);

                List<SEID> list;
                try
                {
                    list = GetAllSeid(conn);
                }
                finally
                {
                    mDataConn.ReleaseConnection(conn);
                }

                foreach (SEID seid in list)
                {
                    if (ret.Contains(seid))
                        continue;

                    ret.Add(seid);
                }
            }

            return ret;
        }

        public bool RepositorySeidExists(RepId repId, SEID seid)
        {
            return GetRepositorySeidId(repId, seid) != -1;
        }

        /// <summary>
        /// Checks the repository's cache first; on a miss it asks the database, which also caches
        /// any id it finds. It returns -1 when the SEID is not in that repository.
        /// </summary>
        public long GetRepositorySeidId(RepId repId, SEID seid)
        {
            long seidId = mRepositorySeidCache.GetCache(repId).GetSeidId(seid);

            if (seidId != -1)
                return seidId;

            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                seidId = SeidReader.GetSeidId(mDataConn, conn,
                    mRepositorySeidCache.GetCache(repId), seid);

                return seidId;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Same as the repository lookup but against the repositories database, using a cache the
        /// caller supplies.
        /// </summary>
        public long GetRepositoriesSeidId(SEID seid, SeidCache repositoriesSeidCache)
        {
            long seidId = repositoriesSeidCache.GetSeidId(seid);

            if (seidId != -1)
                return seidId;

            CmConnection conn = mDataConn.GetRepositoriesConnection();

            try
            {
                seidId = SeidReader.GetSeidId(mDataConn, conn,
                    repositoriesSeidCache, seid);

                return seidId;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        List<SEID> GetAllSeid(CmConnection conn)
        {
            string q = "SELECT sgroup, scode FROM seid";

            return SeidReader.GetSeidListFromQuery(mDataConn, conn, q);
        }

        DataConnection mDataConn;
        IRepositoryQuery mRepositoryQuery;
        IDatabaseControl mDatabaseControl;
        IUpgradeManager mUpgradeManager;
        RepositorySeidCache mRepositorySeidCache;
    }

    internal class SeidReader
    {
        private SeidReader()
        {
        }

        /// <summary>
        /// The cache may be null, in which case every call queries the database. A SEID that is
        /// found gets cached; a miss is only logged at debug level and returns null.
        /// </summary>
        internal static SEID GetSeidFromId(DataConnection dataConn, CmConnection conn, 
            SeidCache cache, long seidId)
        {
            SEID seid;
            if (cache != null)
            {
                seid = cache.GetSeid(seidId);
                if (seid != null)
                    return seid;
            }

            seid = GetSeidFromIdLookingInDb(dataConn, conn, seidId);

            if (seid != null)
            {
                if (cache != null)
                    cache.SetSeid(seidId, seid);
            }
            else
            {
                mLog.DebugFormat("SEID with id {0} was not found",
                    seidId);
            }

            return seid;
        }

        internal static long GetSeidId(
            DataConnection dataConn, CmConnection conn, 
            SeidCache seidCache, SEID seid)
        {
            // Unlike SeidCache.GetSeidId, which returns -1 for null, this throws.
            if (seid == null)
                throw new Exception("THE SEID IS NULL");

            long seidId = seidCache.GetSeidId(seid);

            if (seidId != -1)
                return seidId;

            // Single quotes in the code are doubled so they stay inside the SQL literal, for
            // example a'b becomes a''b. The group flag picks 'T' or 'F'.
            string query = String.Format(
                "SELECT iseidid FROM seid WHERE scode = '{0}' and sgroup = '{1}'",
                EscapeQuotes(seid.Data), seid.IsGroup ? SecurityConsts.IS_GROUP : SecurityConsts.IS_USER);

            object o = ObjectManager.CheckNull(dataConn.ExecuteScalar(conn, query));
            // A missing row gives -1 and nothing is cached, so a SEID added later is still found
            // on the next call.
            if (o == null)
                return -1;

            seidId = Convert.ToInt64(o);
            seidCache.SetSeid(seidId, seid);
            return seidId;
        }

        internal static List<SEID> GetSeidListFromQuery(
            DataConnection dataConn, CmConnection conn, string query)
        {
            CmDataReader reader = null;
            List<SEID> ret = new List<SEID>();

            try
            {
                reader = dataConn.ExecuteReader(conn, query);

                while (reader.Reader.Read())
                {
                    // Only the first character of sgroup is compared with 'T'; any other value
                    // makes a user SEID.
                    string group = (string)reader.Reader["sgroup"];

                    SEID seid = new SEID(
                        Convert.ToString(reader.Reader["scode"]), group[0] == SecurityConsts.IS_GROUP);

                    if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                        continue;

                    ret.Add(seid);
                }
                return ret;
            }
            finally
            {
                dataConn.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Reads only user rows and appends to the caller's lists without clearing them. sactive is
        /// compared with "T" after upper-casing, so "t" counts as active, and any other value,
        /// including empty, goes to inactiveSeids.
        /// </summary>
        internal static void GetUserLists(
            DataConnection dataConn, CmConnection conn, 
            List<SEID> activeSeids, List<SEID> inactiveSeids)
        {
            CmDataReader reader = null;

            try
            {
                reader = dataConn.ExecuteReader(conn, 
                        "SELECT scode, sactive FROM seid WHERE " +
                        "sgroup = '" + SecurityConsts.IS_USER + "'");

                while (reader.Reader.Read())
                {
                    SEID seid = new SEID(
                        Convert.ToString(reader.Reader["scode"]), false);
                    string active = Convert.ToString(reader.Reader["sactive"]);

                    if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                        continue;

                    if (active.ToUpper() == "T")
                        activeSeids.Add(seid);
                    else
                        inactiveSeids.Add(seid);
                }
            }
            finally
            {
                dataConn.ReleaseReader(reader);
            }
        }

        static SEID GetSeidFromIdLookingInDb(DataConnection dataConn, CmConnection conn, long id)
        {
            string q = "SELECT sgroup, scode FROM seid WHERE iseidid = " + id.ToString();

            CmDataReader reader = null;
            try
            {
                reader = dataConn.ExecuteReader(conn, q);
                // Only the first matching row is read; with no row the result is null.
                if (!reader.Reader.Read())
                    return null;

                string group = (string)reader.Reader["sgroup"];

                SEID ret = new SEID(Convert.ToString(reader.Reader["scode"]), group[0] == SecurityConsts.IS_GROUP);
                return ret;
            }
            finally
            {
                dataConn.ReleaseReader(reader);
            }
        }

        static string EscapeQuotes(string value)
        {
            if (value == null)
                return value;

            // A null value is returned as null rather than escaped.
            return value.Replace("'", "''");
        }

        static ILog mLog = LogManager.GetLogger("Security");
    }
}
