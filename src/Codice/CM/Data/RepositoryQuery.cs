/*
 * Answers repository metadata questions (all repositories, lookup by id or full name, GUID, usage
 * counts) for the server's data layer. When caches are enabled, lookups go through the shared
 * RepositoryCache, which is filled from the repositories database the first time it is found
 * uninitialized. When caches are disabled, the same questions are answered with direct queries,
 * and each loaded record gets its owner resolved through ObjectOwnerCalculator with the
 * repositories SeidCache. GetRepIdList, GetRepositoryGuid and the usage counts always query the
 * database.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Security;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    internal class RepositoryQuery : IRepositoryQuery
    {
        /// <summary>
        /// The connection supplies both the repositories database and per-repository connections;
        /// the SeidCache is passed on to owner resolution.
        /// </summary>
        internal RepositoryQuery(DataConnection dataConn, SeidCache repositoriesSeidCache)
        {
            mDataConn = dataConn;
            mRepositoriesSeidCache = repositoriesSeidCache;
        }

        /// <summary>
        /// With caches disabled it still uses a throwaway cache, filled from one full read, only to
        /// rebuild the full module names; the shared cache is not touched.
        /// </summary>
        public List<RepositoryInfo> GetAllRepositories()
        {
            if (ServerConf.Get().AreCachesDisabled()) {
                List<Repository> repositories = ReadAllRepositoriesFromDb();

                RepositoryCache cache = RepositoryCache.CreateRepositoryCacheToBuildARepInfoList();
                cache.AddAllRepositories(repositories);
                return cache.GetAllRepInfos();
            }

            InitializeCacheFromDbIfNeeded();

            return RepositoryCache.Get().GetAllRepInfos();
        }

        /// <summary>
        /// Resolves the full slash-separated name by walking the parent chain, since the stored
        /// record holds only its own name.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(RepId repId)
        {
            Repository repository = GetRepository(repId);

            if (repository == null)
                return null;

            return BuildRepositoryInfoSolvingName(repository);
        }

        public RepositoryInfo GetRepositoryInfoByName(string name)
        {
            Repository repository = GetRepositoryByName(name);

            if (repository == null)
                return null;

            // Uses the name the caller asked for as the info's name instead of rebuilding it.
            return BuildRepositoryInfoWithName(repository, name);
        }

        /// <summary>
        /// Returns RepId.Invalid rather than null when the name is not found.
        /// </summary>
        public RepId GetRepositoryId(string name)
        {
            Repository repository = GetRepositoryByName(name);

            if (repository == null)
                return RepId.Invalid;

            return new RepId((uint)repository.ObjId, repository.ModuleId);
        }

        public bool RepositoryExists(string name)
        {
            return GetRepositoryByName(name) != null;
        }

        /// <summary>
        /// Reads ids straight from the repositories table, whatever the cache setting.
        /// </summary>
        public List<RepId> GetRepIdList()
        {
            string sQuery = "SELECT iobjid, imoduleid FROM repository rep";

            CmConnection conn = mDataConn.GetRepositoriesConnection();

            List<RepId> repIds = new List<RepId>();

            CmDataReader dataReader = null;
            try {
                dataReader = mDataConn.ExecuteReader(conn, sQuery);

                while (dataReader.Read())
                {
                    RepId repId = new RepId {
                        Id = Convert.ToUInt32(dataReader.Reader["iobjid"]),
                        ModuleId = Convert.ToUInt32(dataReader.Reader["imoduleid"])
                    };

                    repIds.Add(repId);
                }

                return repIds;

            } finally {
                mDataConn.ReleaseReader(dataReader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        public long GetNextRepositoriesObjectId()
        {
            return mDataConn.Sequencer.GetNextRepositoriesObjectId();
        }

        /// <summary>
        /// Opens the connection of the given repository and reads the GUID from its own object row.
        /// </summary>
        public Guid GetRepositoryGuid(RepId repId)
        {
            CmConnection conn = mDataConn.GetRepositoryConnection(repId);

            try
            {
                CmDataReader dataReader = null;

                try
                {
                    // Reads the GUID from the repository's own object row, whose type is
                    // Repository.
                    string sQuery = string.Format(
                        "SELECT " +
                        "  o.iguidhigh as iguidhigh, " +
                        "  o.iguidlow as iguidlow " +
                        "FROM object o " +
                        "WHERE o.itype = {0}",
                        (short)ObjectType.Repository);

                    dataReader = mDataConn.ExecuteReader(conn, sQuery);

                    // Only the first row is used; if none is found the method returns Guid.Empty.
                    while (dataReader.Read())
                    {
                        long guidHigh = Convert.ToInt64(dataReader.Reader["iguidhigh"]);
                        long guidLow = Convert.ToInt64(dataReader.Reader["iguidlow"]);

                        return GUIDStorer.GuidFromLongs(guidHigh, guidLow);
                    }

                    return Guid.Empty;
                }
                finally
                {
                    mDataConn.ReleaseReader(dataReader);
                }
            } finally {
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Sums branch, changeset, merge and revision counts over every entry from
        /// GetAllRepositories, modules included, with one connection each that is released even if
        /// a count throws.
        /// </summary>
        public RepositoryServerUsageStats GetRepositoryServerUsageStats()
        {
            RepositoryServerUsageStats stats = new RepositoryServerUsageStats();

            List<RepositoryInfo> repInfos = GetAllRepositories();

            stats.RepositoryCount = repInfos.Count;

            foreach(RepositoryInfo repInfo in repInfos)
            {
                CmConnection conn = mDataConn.GetRepositoryConnection(repInfo.Id);

                try
                {
                    stats.BranchCount += CountBranches(conn);
                    stats.ChangesetCount += CountChangesets(conn);
                    stats.MergeCount += CountMerges(conn);
                    stats.RevisionCount += CountRevisions(conn);
                }
                finally
                {
                    mDataConn.ReleaseConnection(conn);
                }
            }

            return stats;
        }

        int CountBranches(CmConnection conn)
        {
            string sQuery = "SELECT COUNT(iobjid) from branch";
            return Convert.ToInt32(mDataConn.ExecuteScalar(conn, sQuery));
        }

        int CountChangesets(CmConnection conn)
        {
            string sQuery = "SELECT COUNT(iobjid) from changeset";
            return Convert.ToInt32(mDataConn.ExecuteScalar(conn, sQuery));
        }

        /// <summary>
        /// Returns -1 when the record is not found, otherwise the parent module id cast to int.
        /// </summary>
        internal int GetParentModuleId(RepId repId)
        {
            Repository repository = GetRepository(repId);

            if (repository == null)
                return -1;

            return (int)repository.ParentModuleId;
        }

        int CountMerges(CmConnection conn)
        {
            string sQuery = "SELECT COUNT(iobjid) from linkrealization";
            return Convert.ToInt32(mDataConn.ExecuteScalar(conn, sQuery));
        }

        /// <summary>
        /// Read as a 64-bit count, unlike the other three counts.
        /// </summary>
        long CountRevisions(CmConnection conn)
        {
            string sQuery = "SELECT COUNT(iobjid) from revision";
            return mDataConn.ExecuteScalarInt64(conn, sQuery);
        }

        /// <summary>
        /// Cached lookups return copies; with caches disabled, each call runs a query.
        /// </summary>
        internal Repository GetRepository(RepId repId)
        {
            if (ServerConf.Get().AreCachesDisabled()) {
                return GetRepositoryFromDb(repId);
            }

            InitializeCacheFromDbIfNeeded();

            return RepositoryCache.Get().FindRepositoryById(repId);
        }

        /// <summary>
        /// Example: module B under A under R starts as "B", becomes "A/B", then "R/A/B". Each step
        /// calls GetRepository, so with caches disabled every level is a separate query, and a
        /// missing parent makes the whole result null.
        /// </summary>
        RepositoryInfo BuildRepositoryInfoSolvingName(Repository rep)
        {
            RepId repId = new RepId { Id = (uint)rep.ObjId, ModuleId = rep.ModuleId };
            RepositoryInfo repInfo = new RepositoryInfo(repId, rep.Name,
                ServerSettings.Get().GetFullServer(),
                rep.GUID, rep.Owner);

            if (!repId.IsModule())
                return repInfo;

            while (rep.ParentModuleId != rep.ModuleId)
            {
                RepId parentRepId = new RepId(
                    (uint)rep.ObjId, rep.ParentModuleId);

                rep = GetRepository(parentRepId);

                if (rep == null)
                    return null;

                repInfo.Name = rep.Name + "/" + repInfo.Name;
            }

            return repInfo;
        }

        internal Repository GetRepositoryByName(string name)
        {
            if (ServerConf.Get().AreCachesDisabled()) {
                return GetRepositoryByNameFromDb(name);
            }

            InitializeCacheFromDbIfNeeded();

            return RepositoryCache.Get().FindRepositoryByName(name);
        }

        RepositoryInfo BuildRepositoryInfoWithName(Repository rep,
            string repName)
        {
            return new RepositoryInfo(
                new RepId { Id = (uint)rep.ObjId, ModuleId = rep.ModuleId },
                repName, 
                ServerSettings.Get().GetFullServer(),
                rep.GUID, rep.Owner);
        }

        /// <summary>
        /// The check and the load are not done under one lock, so two callers can both load;
        /// AddAllRepositories clears the cache first, so the later load replaces the earlier one.
        /// </summary>
        void InitializeCacheFromDbIfNeeded()
        {
            if (RepositoryCache.Get().IsInitialized())
                return;

            List<Repository> repositories = ReadAllRepositoriesFromDb();

            RepositoryCache.Get().AddAllRepositories(repositories);
        }

        /// <summary>
        /// Reads every repository and module row, resolves each owner, and logs the elapsed time
        /// from Environment.TickCount.
        /// </summary>
        List<Repository> ReadAllRepositoriesFromDb()
        {
            int iInit = Environment.TickCount;

            String sQuery =
                "SELECT " +
                "  rep.iobjid as iobjid, " +
                "  rep.imoduleid as imoduleid, " +
                "  rep.fidparentmodule as fidparentmodule, " +
                "  rep.sname as sname, " +
                "  rep.fidowner as fidowner, " +
                "  rep.iguidhigh as iguidhigh, " +
                "  rep.iguidlow as iguidlow " +                
                "FROM repository rep";

            CmConnection conn = mDataConn.GetRepositoriesConnection();

            List<Repository> repositories = new List<Repository>();
            CmDataReader dataReader = null;

            try
            {
                dataReader = mDataConn.ExecuteReader(conn, sQuery);

                while (dataReader.Read())
                {
                    Repository repository = (Repository)ObjectManager.GetRepository(
                       dataReader);

                    repositories.Add(repository);
                }

                // Released before the owner loop so the connection is free for the owner queries
                // that run on it.
                mDataConn.ReleaseReader(dataReader);

                foreach (Repository repository in repositories)
                {
                    ObjectOwnerCalculator.CalculateRepositoresObjectOwner(
                        mDataConn, conn, repository, mRepositoriesSeidCache);
                }

                mLog.DebugFormat("All repositories read in {0} ms",
                    Environment.TickCount - iInit);

                return repositories;
            }
            finally
            {
                mDataConn.ReleaseReader(dataReader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Looks up one row by object id and module id.
        /// </summary>
        Repository GetRepositoryFromDb(RepId repId)
        {
            string query = string.Format(
                "SELECT " +
                "  rep.iobjid as iobjid, " +
                "  rep.imoduleid as imoduleid, " +
                "  rep.fidparentmodule as fidparentmodule, " +
                "  rep.sname as sname, " +
                "  rep.fidowner as fidowner, " +
                "  rep.iguidhigh as iguidhigh, " +
                "  rep.iguidlow as iguidlow " +
                "FROM repository rep " +
                "WHERE rep.iobjid = {0} and rep.imoduleid = {1}",
                repId.Id, repId.ModuleId);

            return DoGetRepositoryFromDb(query, mRepositoriesSeidCache);
        }

        /// <summary>
        /// Example: "R/A/B" first finds R by name, then A with fidparentmodule equal to R's
        /// ModuleId, then B with fidparentmodule equal to A's ModuleId, all under R's ObjId. A
        /// missing step returns null.
        /// </summary>
        Repository GetRepositoryByNameFromDb(string name)
        {
            if (!Module.IsModule(name))
                return DoGetRepositoryByNameFromDb(name);

            Module module = Module.FromString(name);

            Repository repository = DoGetRepositoryByNameFromDb(module.RepoName);

            if (repository == null)
                return null;

            List<string> paths = new List<string>();

            if (module.ModuleParents != null)
                paths.AddRange(module.ModuleParents);

            paths.Add(module.ModuleName);

            foreach (string path in paths)
            {
                // Each segment is escaped with GetStringEscaped before it goes into the quoted
                // literal.
                string query = string.Format(
                    "SELECT " +
                    "  rep.iobjid as iobjid, " +
                    "  rep.imoduleid as imoduleid, " +
                    "  rep.fidparentmodule as fidparentmodule, " +
                    "  rep.sname as sname, " +
                    "  rep.fidowner as fidowner, " +
                    "  rep.iguidhigh as iguidhigh, " +
                    "  rep.iguidlow as iguidlow " +                    
                    "FROM repository rep " +
                    "WHERE " +
                    "  rep.iobjid = {0} " +
                    "  AND rep.sname = '{1}' " +
                    "  AND rep.fidparentmodule = {2}",
                    repository.ObjId, mDataConn.GetStringEscaped(path), repository.ModuleId);

                repository = DoGetRepositoryFromDb(query, mRepositoriesSeidCache);

                if (repository == null)
                    return null;
            }

            return repository;
        }

        /// <summary>
        /// Matches on the name column alone, escaped before going into the query.
        /// </summary>
        Repository DoGetRepositoryByNameFromDb(string name)
        {
            string query = string.Format(
                "SELECT " +
                "  rep.iobjid as iobjid, " +
                "  rep.imoduleid as imoduleid, " +
                "  rep.fidparentmodule as fidparentmodule, " +
                "  rep.sname as sname, " +
                "  rep.fidowner as fidowner, " +
                "  rep.iguidhigh as iguidhigh, " +
                "  rep.iguidlow as iguidlow " +
                "FROM repository rep " +
                "WHERE rep.sname = '{0}'",
                mDataConn.GetStringEscaped(name));

            return DoGetRepositoryFromDb(query, mRepositoriesSeidCache);
        }

        /// <summary>
        /// Runs the given query on a repositories connection, maps only the first row, then
        /// resolves the owner before returning; the result is null when no row matches.
        /// </summary>
        Repository DoGetRepositoryFromDb(string query, SeidCache repositoriesSeidCache)
        {
            CmConnection conn = mDataConn.GetRepositoriesConnection();

            CmDataReader dataReader = null;

            try
            {
                Repository repository = null;
                dataReader = mDataConn.ExecuteReader(conn, query);

                if (dataReader.Read())
                {
                    repository = (Repository)ObjectManager.GetRepository(dataReader);
                }

                // Released before owner resolution, which receives the same connection.
                mDataConn.ReleaseReader(dataReader);

                ObjectOwnerCalculator.CalculateRepositoresObjectOwner(
                    mDataConn, conn, repository, repositoriesSeidCache);
                
                return repository;
            }
            finally
            {
                mDataConn.ReleaseReader(dataReader);
                mDataConn.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        DataConnection mDataConn;
        SeidCache mRepositoriesSeidCache;

        static readonly ILog mLog = LogManager.GetLogger("Repository");
    }
}
