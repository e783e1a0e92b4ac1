/*
 * Finds and changes the ACL id of objects, with one int-to-int map per repository and one per
 * organization. The maps are held in a CachesContainer and built on first use by factories chosen
 * in Build. Every lookup and update fetches the map through GetRepositoryCache or
 * GetRepositoriesCache, which call UpdateContentIfNeeded before the map is read or written. On
 * multi-instance servers, each change also calls NotifyReset on the map's control file in the
 * share folder. On single-instance servers that control file is null, so changes stay within this
 * process.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    /// <summary>
    /// Maps object ids to the id of their ACL: one map per repository (its objects, secured paths
    /// and the repository itself) and one per organization (the triggers and the repository
    /// server). On multi-instance servers a control file on the share folder tells the other
    /// instances to reload after a change.
    /// </summary>
    internal class AclIdCache
    {
        internal static AclIdCache Build(
            StorageFiles storageFiles,
            ShareFolder shareFolder,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            // Single-instance servers share one ObjectAclIdInitializationLoader across all maps.
            // Their caches get no control file, so Set and RemoveTriggerAclId skip the
            // notification.
            if (!bIsMultiInstanceServer)
            {
                ObjectAclIdInitializationLoader standardLoader =
                    new ObjectAclIdInitializationLoader(storageFiles);

                return new AclIdCache(
                    buildRepositoryCache: (orgId, repId) => new Cache(
                        ThreadSafeCache<int, int>.Build(
                            new RepositoryCacheInitializationLoader<int, int>(
                                orgId, repId, standardLoader)),
                        null),
                    buildRepositoriesCache: (orgId) => new Cache(
                        ThreadSafeCache<int, int>.Build(
                            new RepositoriesCacheInitializationLoader<int, int>(
                                orgId, standardLoader)),
                        null),
                    shareFolder: null,
                    cachesContainer: cachesContainer);
            }

            // On multi-instance servers, shareFolder must be non-null, because both factories use
            // it to build control-file paths.
            return new AclIdCache(
                buildRepositoryCache: (orgId, repId) =>
                {
                    // The same control file is passed both to the loader and to the Cache, so the
                    // loader and NotifyReset work on one file per map.
                    MultiInstanceResetControlFile controlFile = new MultiInstanceResetControlFile(
                        shareFolder.GetControlPathForRepCache(orgId, repId, CACHE_NAME));

                    return new Cache(
                        ThreadSafeCache<int, int>.Build(ObjectAclIdUpdateLoader.BuildForRepository(
                            orgId, repId, storageFiles, controlFile)),
                        controlFile);
                },
                buildRepositoriesCache: (orgId) =>
                {
                    MultiInstanceResetControlFile controlFile = new MultiInstanceResetControlFile(
                        shareFolder.GetControlPathForCache(orgId, CACHE_NAME));

                    return new Cache(
                        ThreadSafeCache<int, int>.Build(ObjectAclIdUpdateLoader.BuildForRepositories(
                            orgId, storageFiles, controlFile)),
                        controlFile);
                },
                shareFolder: shareFolder,
                cachesContainer: cachesContainer);
        }

        /// <summary>
        /// Returns -1 when the object has no ACL id.
        /// </summary>
        internal int GetRepositoryObjectAclId(uint orgId, RepId repId, int objId)
        {
            // The map is built on first use, and it passes through UpdateContentIfNeeded before
            // the lookup.
            return GetAclId(GetRepositoryCache(orgId, repId), objId);
        }

        internal int GetRepositoryAclId(uint orgId, RepId repId)
        {
            // The repository's own ACL id lives in the same map as its objects, under the reserved
            // key ObjectAclIdLoader.REPOSITORY_ID.
            return GetAclId(GetRepositoryCache(orgId, repId), ObjectAclIdLoader.REPOSITORY_ID);
        }

        internal int GetRepositoryServerAclId(uint orgId)
        {
            // The organization map holds the repository server under REP_SERVER_ID and each
            // trigger under its own id.
            return GetAclId(GetRepositoriesCache(orgId), ObjectAclIdLoader.REP_SERVER_ID);
        }

        internal int GetTriggerAclId(uint orgId, int triggerId)
        {
            return GetAclId(GetRepositoriesCache(orgId), triggerId);
        }

        /// <summary>
        /// A new object is only added to a cache already built; a cache built later reads it from
        /// storage. Other instances are not told, since they cannot have it yet.
        /// </summary>
        internal void AddNewRepositoryObjectAclId(uint orgId, RepId repId, int objId, int aclId)
        {
            Cache cache;
            // TryGetRepositoryCache does not build a map, so when none is cached this call does
            // nothing.
            if (!mCachesContainer.TryGetRepositoryCache(
                    orgId, repId, CachesContainer.RepositoryCache.AclId, out cache))
                return;

            cache.ThreadSafeCache.Set(objId, aclId);
        }

        internal void UpdateRepositoryObjectAclId(uint orgId, RepId repId, int objId, int aclId)
        {
            // Unlike AddNewRepositoryObjectAclId, this builds the map when it is missing, and it
            // notifies the other instances through Set.
            Set(GetRepositoryCache(orgId, repId), objId, aclId);
        }

        internal void UpdateRepositoryAclId(uint orgId, RepId repId, int aclId)
        {
            Set(GetRepositoryCache(orgId, repId), ObjectAclIdLoader.REPOSITORY_ID, aclId);
        }

        internal void UpdateRepositoryServerAclId(uint orgId, int aclId)
        {
            Set(GetRepositoriesCache(orgId), ObjectAclIdLoader.REP_SERVER_ID, aclId);
        }

        internal void UpdateTriggerAclId(uint orgId, int triggerId, int aclId)
        {
            Set(GetRepositoriesCache(orgId), triggerId, aclId);
        }

        internal void RemoveTriggerAclId(uint orgId, int triggerId)
        {
            Cache cache = GetRepositoriesCache(orgId);

            // The entry is removed here before other instances are told, so this process never
            // serves the removed id after notifying.
            cache.ThreadSafeCache.Remove(triggerId);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        internal void ClearRepositoriesCache(uint orgId)
        {
            Cache cache;
            // When this instance has no cached map, it still builds a control file on the spot and
            // notifies, so other instances that hold the map drop it. On single-instance servers
            // mShareFolder is null and nothing happens.
            if (!mCachesContainer.TryGetOrganizationCache(
                    orgId, CachesContainer.OrganizationCache.AclId, out cache))
            {
                if (mShareFolder != null)
                    new MultiInstanceResetControlFile(
                        mShareFolder.GetControlPathForCache(orgId, CACHE_NAME)).NotifyReset();

                return;
            }

            // The notification is sent before the local map is dropped. The next Get then rebuilds
            // the map through the factory.
            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearOrganizationCache(
                orgId, CachesContainer.OrganizationCache.AclId);
        }

        internal void ClearRepositoryCache(uint orgId, RepId repId)
        {
            Cache cache;
            if (!mCachesContainer.TryGetRepositoryCache(
                    orgId, repId, CachesContainer.RepositoryCache.AclId, out cache))
            {
                if (mShareFolder != null)
                    new MultiInstanceResetControlFile(
                        mShareFolder.GetControlPathForRepCache(orgId, repId, CACHE_NAME)).NotifyReset();

                return;
            }

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.AclId);
        }

        /// <summary>
        /// Clears every cache of the organization without telling other instances.
        /// </summary>
        internal void ClearAllForTesting(uint orgId)
        {
            // Neither ClearOrganizationCache nor ClearAllRepositoryCachesForOrganization is
            // preceded here by a NotifyReset call.
            mCachesContainer.ClearAllRepositoryCachesForOrganization(
                orgId, CachesContainer.RepositoryCache.AclId);

            mCachesContainer.ClearOrganizationCache(
                orgId, CachesContainer.OrganizationCache.AclId);
        }

        AclIdCache(
            Func<uint, RepId, Cache> buildRepositoryCache,
            Func<uint, Cache> buildRepositoriesCache,
            ShareFolder shareFolder,
            CachesContainer cachesContainer)
        {
            mBuildRepositoryCache = buildRepositoryCache;
            mBuildRepositoriesCache = buildRepositoriesCache;
            mShareFolder = shareFolder;
            mCachesContainer = cachesContainer;
        }

        static int GetAclId(Cache cache, int objId)
        {
            // -1 is the answer for a missing key. For example, if objId 7 has no entry,
            // GetRepositoryObjectAclId returns -1.
            int aclId;
            if (cache.ThreadSafeCache.TryGet(objId, out aclId))
                return aclId;

            return -1;
        }

        static void Set(Cache cache, int objId, int aclId)
        {
            // The local map is written first, and then other instances are told to reload, when a
            // control file exists.
            cache.ThreadSafeCache.Set(objId, aclId);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        Cache GetRepositoryCache(uint orgId, RepId repId)
        {
            // The container calls mBuildRepositoryCache only when it holds no map for this
            // organization and repository.
            Cache cache = mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.AclId, mBuildRepositoryCache);

            // This runs on every access, so each read or write happens after that refresh step.
            cache.ThreadSafeCache.UpdateContentIfNeeded();
            return cache;
        }

        Cache GetRepositoriesCache(uint orgId)
        {
            Cache cache = mCachesContainer.GetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.AclId, mBuildRepositoriesCache);

            cache.ThreadSafeCache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// Pairs the content with its control file, which is null on single-instance servers.
        /// </summary>
        class Cache
        {
            internal readonly ThreadSafeCache<int, int> ThreadSafeCache;
            internal readonly MultiInstanceResetControlFile ControlFile;

            internal Cache(
                ThreadSafeCache<int, int> cache,
                MultiInstanceResetControlFile controlFile)
            {
                ThreadSafeCache = cache;
                ControlFile = controlFile;
            }
        }

        /// <summary>
        /// Passed to every control-path lookup on the share folder, so it determines which control
        /// files the instances share.
        /// </summary>
        const string CACHE_NAME = "aclid";

        /// <summary>
        /// Set by Build: the single-instance or multi-instance factory.
        /// </summary>
        readonly Func<uint, RepId, Cache> mBuildRepositoryCache;
        readonly Func<uint, Cache> mBuildRepositoriesCache;
        /// <summary>
        /// Null on single-instance servers. The Clear methods check it before building a control
        /// file.
        /// </summary>
        readonly ShareFolder mShareFolder;
        readonly CachesContainer mCachesContainer;
    }
}
