/*
 * Reads secured path definitions for a repository and keeps them in a per-repository cache.
 * SecuredPathQuery answers lookups from that cache, filling it from the database on first use
 * through a fresh SecuredPathReader. The reader first loads rows from securedpath joined with
 * object, then attaches branch ids from securedpathbranchentry. It turns each row into a
 * SecuredPathInfo and resolves its owner against the repository's SEID cache. All database reads
 * from every SecuredPathQuery instance go through one static lock.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using static Codice.CM.Data.Branch;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    /// <summary>
    /// Answers secured path lookups for any repository. It holds only the connection and the two
    /// caches it was given, so results live in RepositorySecuredPathCache and not in this object.
    /// </summary>
    internal class SecuredPathQuery : ISecuredPathQuery
    {
        internal SecuredPathQuery(
            DataConnection dataConn,
            RepositorySeidCache repositorySeidCache,
            RepositorySecuredPathCache repoSecuredPathCache)
        {
            mDataConn = dataConn;
            mRepositorySeidCache = repositorySeidCache;
            mRepoSecuredPathCache = repoSecuredPathCache;
        }

        public IList<SecuredPathInfo> GetAllSecuredPaths(RepId repId)
        {
            return GetSecuredPaths(repId);
        }

        /// <summary>
        /// Uses the full cached list for the repository and hands the branch, path and case
        /// matching to SecuredPathInfoFilter.
        /// </summary>
        public IList<SecuredPathInfo> GetRelatedSecuredPaths(RepId repId, long brId, bool bIgnoreCase, string path)
        {
            IList<SecuredPathInfo> securedPathInfos = GetSecuredPaths(repId);
            return SecuredPathInfoFilter.GetRelatedSecuredPaths(brId, bIgnoreCase, path, securedPathInfos);
        }

        public IList<SecuredPathInfo> GetRelatedSecuredPaths(RepId repId, long brId)
        {
            IList<SecuredPathInfo> securedPathInfos = GetSecuredPaths(repId);
            return SecuredPathInfoFilter.GetRelatedSecuredPaths(brId, securedPathInfos);
        }

        /// <summary>
        /// Always reads the one row from the database, even when the cache is already filled, and
        /// stores what it gets in the repository cache. It returns null when no secured path has
        /// that id.
        /// </summary>
        public SecuredPathInfo LoadSecuredPath(RepId repId, long securedPathId)
        {
            return ReadSecuredPath(repId, securedPathId);
        }

        /// <summary>
        /// Unlike LoadSecuredPath, this goes to the database only when the repository cache is not
        /// yet initialized, and then it loads every secured path, not just the one asked for.
        /// </summary>
        public SecuredPathInfo GetSecuredPath(RepId repId, long securedPathId)
        {
            SecuredPathCache securedPathCache = mRepoSecuredPathCache.GetCache(repId);
            if (!securedPathCache.IsInitialized())
                ReadAllSecuredPaths(repId);
            return securedPathCache.GetSecuredPath(securedPathId);
        }

        public IList<SecuredPathInfo> GetSecuredPath(RepId repId, string path, string tag)
        {
            IList<SecuredPathInfo> securedPathInfos = GetSecuredPaths(repId);
            return SecuredPathInfoFilter.GetSecuredPaths(path, tag, false, securedPathInfos);
        }

        /// <summary>
        /// Shared entry point for the list lookups: it loads all rows once per uninitialized cache
        /// and then returns the cache's contents.
        /// </summary>
        IList<SecuredPathInfo> GetSecuredPaths(RepId repId)
        {
            SecuredPathCache securedPathCache = mRepoSecuredPathCache.GetCache(repId);
            if (!securedPathCache.IsInitialized())
                ReadAllSecuredPaths(repId);
            return securedPathCache.GetAll();
        }

        void ReadAllSecuredPaths(RepId repId)
        {
            // Prevent ReadAllSecuredPaths and ReadSecuredPath to be called simultaneously
            lock (mReadLock)
            {
                // A new reader on each call starts with an empty builder dictionary, so rows from
                // an earlier read never mix into this one.
                var securedPathReader = new SecuredPathReader(repId, mDataConn);

                var securedPaths = securedPathReader.ReadAll(
                    mRepositorySeidCache);

                // The cache is filled while still inside the lock, so a concurrent single-row read
                // cannot interleave with this bulk add.
                mRepoSecuredPathCache.GetCache(repId).AddAll(securedPaths);
            }
        }

        SecuredPathInfo ReadSecuredPath(RepId repId, long securedPathId)
        {
            // Prevent ReadAllSecuredPaths and ReadSecuredPath to be called simultaneously
            lock (mReadLock)
            {
                var securedPathReader = new SecuredPathReader(repId, mDataConn);

                var securedPathInfo = securedPathReader.Read(
                    securedPathId, mRepositorySeidCache);

                mRepoSecuredPathCache.GetCache(repId).SetSecuredPath(securedPathInfo);

                return securedPathInfo;
            }
        }

        /// <summary>
        /// Static, so reads for different repositories and from different SecuredPathQuery
        /// instances also wait on each other.
        /// </summary>
        static object mReadLock = new object();
        DataConnection mDataConn;
        RepositorySeidCache mRepositorySeidCache;
        RepositorySecuredPathCache mRepoSecuredPathCache;
    }

    /// <summary>
    /// Single-use loader for one repository. Rows from securedpath are collected into builders
    /// keyed by id, branch entries are then attached to those builders, and the builders are
    /// finally turned into SecuredPathInfo objects.
    /// </summary>
    class SecuredPathReader
    {
        internal SecuredPathReader(RepId repId, DataConnection dataConn)
        {
            mRepId = repId;
            mDataConn = dataConn;
        }

        internal SecuredPathInfo Read(
            long securedPathId, RepositorySeidCache repositorySeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);

            try
            {
                // The secured path row must be loaded before its branches, because branch rows are
                // only attached to builders that already exist.
                ReadSecuredPath(conn, securedPathId);

                ReadSecuredPathBranches(conn, securedPathId);

                SecuredPathBuilder builder;
                // No builder means the id matched no row, so the caller gets null and no owner is
                // calculated.
                if (!mPathBuilders.TryGetValue(
                                    securedPathId, out builder))
                    return null;

                SecuredPathInfo securedPathInfo =
                    builder.GetSecuredPathInfo();

                // The owner is resolved against the SEID cache of the info's own repository, using
                // the same open connection before it is released.
                ObjectOwnerCalculator.CalculateRepOwner(
                    repositorySeidCache.GetCache(securedPathInfo.RepId),
                    mDataConn,
                    conn,
                    securedPathInfo);

                return securedPathInfo;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        internal List<SecuredPathInfo> ReadAll(RepositorySeidCache repositorySeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(mRepId);

            try
            {
                // Environment.TickCount is in milliseconds, so each log line reports the elapsed
                // time of one phase: row read, branch read, then building and owner calculation.
                int first = System.Environment.TickCount;

                ReadAllSecuredPaths(conn);

                mLog.InfoFormat("SecuredPathReader reading all securedpaths " +
                    "for repository {0}. {1} ms", mRepId, System.Environment.TickCount - first);

                first = System.Environment.TickCount;

                ReadAllSecuredPathBranches(conn);

                mLog.InfoFormat("SecuredPathReader reading all securedpaths branches " +
                    "for repository {0}. {1} ms", mRepId, System.Environment.TickCount - first);

                first = System.Environment.TickCount;

                List<SecuredPathInfo> securedPathInfos =
                    new List<SecuredPathInfo>();

                // Results come out in the dictionary's enumeration order, not in database row
                // order.
                foreach (SecuredPathBuilder builder in mPathBuilders.Values)
                {
                    SecuredPathInfo securedPathInfo =
                        builder.GetSecuredPathInfo();

                    ObjectOwnerCalculator.CalculateRepOwner(
                        repositorySeidCache.GetCache(securedPathInfo.RepId),
                        mDataConn,
                        conn,
                        securedPathInfo);

                    securedPathInfos.Add(securedPathInfo);
                }

                mLog.InfoFormat("SecuredPathReader updating securedpaths cache " +
                    "for repository {0}. {1} ms", mRepId, System.Environment.TickCount - first);

                return securedPathInfos;
            }
            finally
            {
                mDataConn.ReleaseConnection(conn);
            }
        }

        void ReadAllSecuredPaths(CmConnection conn)
        {
            string query = GetSecuredPathQuery();

            DoReadSecuredPaths(conn, query);
        }

        void ReadSecuredPath(CmConnection conn, long id)
        {
            // Narrows the base query, which already has a WHERE join, by appending a condition;
            // for id 42 the text ends with "WHERE sp.iobjid=o.iobjid  and sp.iobjid=42".
            string query =
                string.Format("{0} and sp.iobjid={1}",
                    GetSecuredPathQuery(), id);

            DoReadSecuredPaths(conn, query);
        }

        string GetSecuredPathQuery()
        {
            // Joins securedpath with object on iobjid to get the timestamp, owner and ACL ids. The
            // trailing space lets callers append more conditions.
            return "SELECT sp.iobjid as iobjid, sp.spath as spath, sp.stag as stag, o.dtimestamp as dtimestamp, " +
                "o.fidowner as fidowner, o.fidacl as fidacl " +
                "FROM securedpath sp, object o WHERE sp.iobjid=o.iobjid ";
        }

        void DoReadSecuredPaths(CmConnection conn, string query)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (reader.Reader.Read())
                {
                    SecuredPathBuilder securedPathBuilder =
                        new SecuredPathBuilder(mRepId);

                    securedPathBuilder.Id =
                        System.Convert.ToInt64(reader.Reader["iobjid"]);

                    securedPathBuilder.Path =
                        System.Convert.ToString(reader.Reader["spath"]);

                    securedPathBuilder.Tag =
                        System.Convert.ToString(reader.Reader["stag"]);

                    securedPathBuilder.TimeStamp = DataParam.GetTimeStamp(
                        reader.DataConnection.Provider, reader.Reader["dtimestamp"]);

                    securedPathBuilder.FIdOwner =
                        System.Convert.ToInt64(reader.Reader["fidowner"]);

                    securedPathBuilder.FIdAcl = 
                        System.Convert.ToInt64(reader.Reader["fidacl"]);

                    // The indexer replaces any earlier builder with the same id, so a repeated id
                    // keeps only the last row read.
                    mPathBuilders[securedPathBuilder.Id] = securedPathBuilder;
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }
        }

        void ReadSecuredPathBranches(CmConnection conn, long securedPathId)
        {
            string query =
                string.Format("{0} WHERE fidsecuredpath={1}",
                    GetSecuredPathBranchesQuery(), securedPathId);

            DoReadSecuredPathBranches(conn, query);
        }

        void ReadAllSecuredPathBranches(CmConnection conn)
        {
            string query = GetSecuredPathBranchesQuery();

            DoReadSecuredPathBranches(conn, query);
        }

        string GetSecuredPathBranchesQuery()
        {
            return "SELECT fidsecuredpath, fidbranch FROM securedpathbranchentry ";
        }

        void DoReadSecuredPathBranches(CmConnection conn, string query)
        {
            CmDataReader reader = mDataConn.ExecuteReader(conn, query);
            try
            {
                while (reader.Reader.Read())
                {
                    // Column positions follow the select list: 0 is fidsecuredpath and 1 is
                    // fidbranch.
                    long securedPathId = reader.GetIntId(0);
                    long branchId = reader.GetIntId(1);

                    SecuredPathBuilder securedPathBuilder;
                    // A branch entry whose secured path was not loaded is logged and skipped, and
                    // the read goes on.
                    if (!mPathBuilders.TryGetValue(securedPathId, out securedPathBuilder))
                    {
                        mLog.ErrorFormat(
                            "There are branch entries for SecuredPath {0} but the SecuredPath is not found",
                            securedPathId);
                        continue;
                    }

                    securedPathBuilder.BranchIds.Add(branchId);
                }
            }
            finally
            {
                mDataConn.ReleaseReader(reader);
            }
        }

        /// <summary>
        /// Collects one secured path's row values and branch ids. Ids default to -1 and strings to
        /// empty until DoReadSecuredPaths sets them.
        /// </summary>
        class SecuredPathBuilder
        {
            internal readonly List<long> BranchIds = new List<long>();
            internal DateTime TimeStamp;

            internal long Id = -1;
            internal string Path = string.Empty;
            internal string Tag = string.Empty;
            internal long FIdOwner = -1;
            internal long FIdAcl = -1;

            internal SecuredPathBuilder(RepId repId)
            {
                mRepId = repId;
            }

            internal SecuredPathInfo GetSecuredPathInfo()
            {
                SecuredPathInfo securedPathInfo =
                    new SecuredPathInfo();

                securedPathInfo.Id = Id;
                securedPathInfo.Tag = Tag;
                securedPathInfo.Path = Path;
                // ToArray copies the list, so branch ids added to the builder afterwards do not
                // show up in an info that was already built.
                securedPathInfo.BrIds = BranchIds.ToArray();
                securedPathInfo.RepId = mRepId;
                securedPathInfo.FIdOwner = FIdOwner;
                securedPathInfo.UtcTimeStamp = TimeStamp;

                securedPathInfo.FIdAcl = FIdAcl;

                return securedPathInfo;
            }

            RepId mRepId;
        }

        static ILog mLog = LogManager.GetLogger("Security");

        /// <summary>
        /// Keyed by secured path id and filled first by DoReadSecuredPaths, then extended by
        /// DoReadSecuredPathBranches.
        /// </summary>
        readonly Dictionary<long, SecuredPathBuilder> mPathBuilders =
            new Dictionary<long, SecuredPathBuilder>();

        readonly RepId mRepId;
        readonly DataConnection mDataConn;
    }
}
