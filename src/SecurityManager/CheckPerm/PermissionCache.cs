/*
 * Keeps computed permissions in memory so permission checks can skip recalculation. Entries are
 * indexed by repository, then object id, then SEID, and repository-level entries sit under a
 * reserved object id. One instance is registered with the server CacheManager and reused through
 * Get. On multi-instance servers, SOT lookups and inserts first ask the shared control file
 * whether a reset is needed and wipe everything if so. The repository variants skip that check, so
 * callers must run EnsureIsUpToDate once beforehand. Clear and ClearRepository call NotifyReset on
 * the control file before clearing, and all access to the nested dictionaries happens under one
 * lock.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace SecurityManager.CheckPerm
{
    /// <summary>
    /// Caches effective permissions in three levels: repository, then object id, then the SEID.
    /// All reads and writes go through mSyncLock.
    /// </summary>
    public class PermissionCache : Codice.CM.Server.IBaseCache
    {
        /// <summary>
        /// Null on single-instance servers; every reset-related call below is then skipped, so the
        /// cache is never treated as out of date.
        /// </summary>
        private readonly Codice.CM.Server.MultiInstanceResetControlFile mMultiInstanceControlFile;

        private readonly object mSyncLock = new object();

        /// <summary>
        /// The outer key is the repository, the middle key is the object id or REPOSITORY_OBJ_ID,
        /// and the inner key is the SEID. Clearing empties the middle dictionaries but keeps the
        /// repository keys.
        /// </summary>
        private readonly Dictionary<RepId, Dictionary<long, Dictionary<SEID, Permission>>> mDatabasesCache;

        /// <summary>
        /// Obtained once per process from CacheManager and used both to look up and to register the
        /// single instance.
        /// </summary>
        private static readonly int PERMISSION_CACHE_NAME = Codice.CM.Server.CacheManager.GetNextCacheId();
        /// <summary>
        /// Object-id key under which repository-level permissions are stored, beside the per-object
        /// entries of the same repository.
        /// </summary>
        private const long REPOSITORY_OBJ_ID = -2;

        private PermissionCache(Codice.CM.Server.MultiInstanceResetControlFile controlFile)
        {
            mDatabasesCache = new Dictionary<RepId, Dictionary<long, Dictionary<SEID, Permission>>>();
            mMultiInstanceControlFile = controlFile;
        }

        /// <summary>
        /// Returns the already registered instance when CacheManager has one. Otherwise it builds a
        /// control file, only on multi-instance servers, at the organization's permission control
        /// path under the share folder. It then registers a new cache and returns what
        /// CacheManager.Add gives back.
        /// </summary>
        public static PermissionCache Get()
        {
            PermissionCache permissionCache = (PermissionCache)Codice.CM.Server.CacheManager.Get(
                PERMISSION_CACHE_NAME);

            if (permissionCache != null)
                return permissionCache;

            Codice.CM.Server.MultiInstanceResetControlFile controlFile = null;
            if (Codice.CM.Server.ServerConf.Get().IsMultiInstanceServer())
            {
                uint organizationId = Codice.CM.Server.Organizations.GetOrganizationId(
                    Codice.CM.Server.Organizations.GetIfConfigured());

                controlFile = new Codice.CM.Server.MultiInstanceResetControlFile(
                    Codice.CM.Server.ShareFolder.Get().GetControlPathForRepCache(
                        organizationId, RepId.Invalid, "permission"));
            }

            permissionCache = (PermissionCache)Codice.CM.Server.CacheManager.Add(
                PERMISSION_CACHE_NAME,
                new PermissionCache(controlFile));

            return permissionCache;
        }

        public Permission GetSotPermission(Codice.CM.Server.SOT sot, SEID seid)
        {
            // With caches disabled every lookup is a miss, so callers always compute the
            // permission.
            if (Codice.CM.Server.ServerConf.Get().AreCachesDisabled())
                return null;

            Codice.CM.Server.SOTRepObject sotRepObject = sot as Codice.CM.Server.SOTRepObject;

            // Object SOTs are keyed by their own id and repository SOTs by REPOSITORY_OBJ_ID; any
            // other SOT kind is never cached and reads as a miss.
            if (sotRepObject != null)
                return GetPermission(sotRepObject.RepId, sotRepObject.ObjId, seid, true);

            Codice.CM.Server.SOTRepository sotRepository = sot as Codice.CM.Server.SOTRepository;

            if (sotRepository == null)
                return null;

            return GetPermission(sotRepository.RepId, REPOSITORY_OBJ_ID, seid, true);
        }

        public void AddSotPermission(Codice.CM.Server.SOT sot, SEID seid, Permission perm)
        {
            // Mirrors GetSotPermission: disabled caches and unsupported SOT kinds store nothing.
            if (Codice.CM.Server.ServerConf.Get().AreCachesDisabled())
                return;

            Codice.CM.Server.SOTRepObject sotRepObject = sot as Codice.CM.Server.SOTRepObject;
            if (sotRepObject != null)
            {
                AddPermission(sotRepObject.RepId, sotRepObject.ObjId, seid, perm, true);
                return;
            }

            Codice.CM.Server.SOTRepository sotRepository = sot as Codice.CM.Server.SOTRepository;
            if (sotRepository == null)
                return;

            AddPermission(sotRepository.RepId, REPOSITORY_OBJ_ID, seid, perm, true);
        }

        public void ClearRepository(RepId repId, bool bNeedCleanRepSubmodules)
        {
            mLog.DebugFormat(
                "The permissions cache was cleared for repository rep_{0}{1}", repId,
                bNeedCleanRepSubmodules ? " and its submodules" : string.Empty);

            lock (mSyncLock)
            {
                // NotifyReset runs inside the same lock as the clearing, so no add can slip in
                // between the two steps.
                if (mMultiInstanceControlFile != null)
                    mMultiInstanceControlFile.NotifyReset();

                Dictionary<long, Dictionary<SEID, Permission>> dbCache;
                // Only the repository's object entries are emptied; the repository key stays, and
                // a missing key simply means there is nothing to clear.
                if (mDatabasesCache.TryGetValue(repId, out dbCache))
                    dbCache.Clear();

                if (!bNeedCleanRepSubmodules)
                    return;

                // Submodule entries are other keys with the same Id that report IsModule; for
                // example, clearing a key with Id 5 also empties every other module key whose Id
                // is 5. Matches are collected first and cleared in a second pass.
                List <RepId> repsWithSubmods = new List<RepId>();
                foreach (RepId singleRepId in mDatabasesCache.Keys)
                {
                    if (singleRepId.Id == repId.Id
                        && singleRepId.IsModule()
                        && !singleRepId.Equals(repId))
                    {
                        repsWithSubmods.Add(singleRepId);
                    }
                }

                foreach (RepId repWithSubmod in repsWithSubmods)
                {
                    if (mDatabasesCache.TryGetValue(repWithSubmod, out dbCache))
                        dbCache.Clear();
                }
            }
        }

        public void Clear()
        {
            mLog.Debug("The permissions cache was cleared");
           
            lock (mSyncLock)
            {
                if (mMultiInstanceControlFile != null)
                    mMultiInstanceControlFile.NotifyReset();

                ClearAll();
            }
        }

        /// <summary>
        /// Called before a batch of the WithouCheckIsUpToDate calls. If the control file asks for a
        /// reset, it wipes the cache once so the unchecked reads that follow see no stale entries.
        /// </summary>
        internal void EnsureIsUpToDate()
        {
            lock (mSyncLock)
            {
                if (!IsOutOfDate(mMultiInstanceControlFile))
                    return;

                ClearAll();
            }
        }

        /// <summary>
        /// Skips the reset check, so results are only current after EnsureIsUpToDate;
        /// PruneRepositoryList calls it that way for each repository in a list.
        /// </summary>
        internal Permission GetRepositoryPermissionWithouCheckIsUpToDate(
            RepId repId,
            SEID seid)
        {
            if (Codice.CM.Server.ServerConf.Get().AreCachesDisabled())
                return null;

            return GetPermission(repId, REPOSITORY_OBJ_ID, seid, false);
        }

        internal void AddRepositoryPermissionWithouCheckIsUpToDate(
            RepId repId,
            SEID seid,
            Permission perm)
        {
            if (Codice.CM.Server.ServerConf.Get().AreCachesDisabled())
                return;

            AddPermission(repId, REPOSITORY_OBJ_ID, seid, perm, false);
        }

        /// <summary>
        /// Counts object-id entries across all repositories, not individual SEID permissions. For
        /// example, one repository with two objects, each cached for three SEIDs, counts 2.
        /// </summary>
        Codice.CM.Server.CacheCount Codice.CM.Server.IBaseCache.GetCount()
        {
            long totalCount = 0;

            lock (mSyncLock)
            {
                 foreach (Dictionary<long, Dictionary<SEID, Permission>> databaseCache
                     in mDatabasesCache.Values)
                 {
                     totalCount += databaseCache.Count;
                 }
            }

            return new Codice.CM.Server.CacheCount(totalCount);
        }

        string Codice.CM.Server.IBaseCache.GetName()
        {
            return "PermissionCache";
        }

        /// <summary>
        /// When the cache is outdated, the whole cache is wiped and the lookup is reported as a
        /// miss, so the caller recomputes and stores a fresh value.
        /// </summary>
        Permission GetPermission(RepId repId, long objId, SEID seid, bool bCheckIsUpToDate)
        {
            lock (mSyncLock)
            {
                if (bCheckIsUpToDate && IsOutOfDate(mMultiInstanceControlFile))
                {
                    ClearAll();
                    return null;
                }

                return GetPermissionFromCache(mDatabasesCache, repId, objId, seid);
            }
        }

        /// <summary>
        /// Wipes first when outdated, so the new entry survives the reset and is the only one left
        /// afterwards.
        /// </summary>
        void AddPermission(RepId repId, long objId, SEID seid, Permission perm, bool bCheckIsUpToDate)
        {
            lock (mSyncLock)
            {
                if (bCheckIsUpToDate && IsOutOfDate(mMultiInstanceControlFile))
                    ClearAll();

                AddPermissionToCache(mDatabasesCache, repId, objId, seid, perm);
            }
        }

        static bool IsOutOfDate(Codice.CM.Server.MultiInstanceResetControlFile controlFile)
        {
            return (controlFile != null && controlFile.IsResetNeeded());
        }

        /// <summary>
        /// Empties every repository's object map, then updates the control file's local reset time.
        /// This runs on every reset path, including Clear and ClearRepository-free wipes triggered
        /// by this instance.
        /// </summary>
        void ClearAll()
        {
            foreach (Dictionary<long, Dictionary<SEID, Permission>> dbCache in mDatabasesCache.Values)
                dbCache.Clear();

            if (mMultiInstanceControlFile == null)
                return;

            mMultiInstanceControlFile.UpdateLocalResetTime();
        }

        /// <summary>
        /// Returns null on a miss at any of the three levels, which callers treat the same as an
        /// uncached permission.
        /// </summary>
        static Permission GetPermissionFromCache(
            Dictionary<RepId, Dictionary<long, Dictionary<SEID, Permission>>> indexedCache,
            RepId repId,
            long objId,
            SEID seid)
        {
            Dictionary<long, Dictionary<SEID, Permission>> dbCache;

            if (!indexedCache.TryGetValue(repId, out dbCache))
                return null;

            Dictionary<SEID, Permission> repCache;

            if (!dbCache.TryGetValue(objId, out repCache))
                return null;

            // Entries are keyed by the SEID itself, so two SEIDs with the same hash code keep
            // separate slots.
            Permission permission;

            if (repCache.TryGetValue(seid, out permission))
                return permission;

            return null;
        }
        /// <summary>
        /// Creates missing repository and object maps on demand, so the first insert for a
        /// repository builds both levels.
        /// </summary>
        static void AddPermissionToCache(
            Dictionary<RepId, Dictionary<long, Dictionary<SEID, Permission>>> indexedCache,
            RepId repId, long objId, SEID seid, Permission perm)
        {
            Dictionary<long, Dictionary<SEID, Permission>> dbCache;

            if (!indexedCache.TryGetValue(repId, out dbCache))
            {
                dbCache = new Dictionary<long, Dictionary<SEID, Permission>>();
                indexedCache[repId] = dbCache;
            }

            Dictionary<SEID, Permission> repCache;

            if (!dbCache.TryGetValue(objId, out repCache))
            {
                repCache = new Dictionary<SEID, Permission>();
                dbCache[objId] = repCache;
            }

            // Overwrites any earlier permission for the same SEID.
            repCache[seid] = perm;
        }

        private static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Security");
    }
}
