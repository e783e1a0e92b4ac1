/*
 * Gives access to the two SEID lookup tables kept in the CachesContainer: one per organization and
 * one per repository, each a ThreadSafeBidirectionalCache between int ids and SEIDs. Build picks
 * the loaders once. A multi-instance server uses SeidUpdateLoader over the SEID files, while a
 * single instance uses initialization loaders that share one SeidLoader. Getters create the cache
 * on first use and run its loader before each lookup, whereas the Set methods only touch a cache
 * that already exists. The Initialize methods install a cache built from rows already read and, in
 * multi-instance mode, tell the new loader how far the file was read.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches.Loaders;
using DatalayerFs.Serializers;

namespace DatalayerFs.Caches
{
    internal class SeidCache
    {
        /// <summary>
        /// Factories the container invokes to create a missing organization-level or
        /// repository-level cache.
        /// </summary>
        readonly Func<uint, ThreadSafeBidirectionalCache<int, SEID>> mBuildRepositoriesCache;
        readonly Func<uint, RepId, ThreadSafeBidirectionalCache<int, SEID>> mBuildRepositoryCache;
        readonly CachesContainer mCachesContainer;
        readonly StorageFiles mStorageFiles;
        /// <summary>
        /// Kept after Build so GetRepositorySeid and the Initialize methods can pick the strategy
        /// matching the loaders.
        /// </summary>
        readonly bool mbIsMultInstanceServer;

        SeidCache(
            Func<uint, ThreadSafeBidirectionalCache<int, SEID>> buildRepositoriesCache,
            Func<uint, RepId, ThreadSafeBidirectionalCache<int, SEID>> buildRepositoryCache,
            CachesContainer cachesContainer,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            mBuildRepositoriesCache = buildRepositoriesCache;
            mBuildRepositoryCache = buildRepositoryCache;
            mCachesContainer = cachesContainer;
            mStorageFiles = storageFiles;
            mbIsMultInstanceServer = bIsMultiInstanceServer;
        }

        public static SeidCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
                return new SeidCache(
                    (orgId) => ThreadSafeBidirectionalCache<int, SEID>.Build(
                        new SeidUpdateLoader(
                            storageFiles.GetRepositoriesSeidFile(orgId))),
                    (orgId, repId) => ThreadSafeBidirectionalCache<int, SEID>.Build(
                        new SeidUpdateLoader(
                            storageFiles.GetRepositorySeidFile(orgId, repId))),
                    cachesContainer,
                    storageFiles,
                    bIsMultiInstanceServer);

            // A single SeidLoader is captured by both factories, so every cache they create shares
            // it.
            SeidLoader seidLoader = new SeidLoader(storageFiles);

            return new SeidCache(
                (orgId) => ThreadSafeBidirectionalCache<int, SEID>.Build(
                    new RepositoriesBidirectionalCacheInitializationLoader<int, SEID>(
                        orgId, seidLoader)),
                (orgId, repId) => ThreadSafeBidirectionalCache<int, SEID>.Build(
                    new RepositoryBidirectionalCacheInitializationLoader<int, SEID>(
                        orgId, repId, seidLoader)),
                cachesContainer,
                storageFiles,
                bIsMultiInstanceServer);
        }

        /// <summary>
        /// Reverse lookup by SEID, done after the repository cache has been created if needed and
        /// refreshed.
        /// </summary>
        internal bool TryGetRepositorySeidId(uint orgId, RepId repId, SEID seid, out int seidId)
        {
            return GetRepositoryCache(orgId, repId).TryGetReverse(seid, out seidId);
        }

        internal bool ExistsRepositorySeid(uint orgId, RepId repId, SEID seid)
        {
            return GetRepositoryCache(orgId, repId).ContainsReverseKey(seid);
        }

        internal IEnumerable<SEID> GetAllSeidsForRepository(uint orgId, RepId repId)
        {
            return GetRepositoryCache(orgId, repId).GetAllDirectValues();
        }

        /// <summary>
        /// In multi-instance mode, an id already present in an existing repository cache is
        /// returned without calling UpdateContentIfNeeded, which avoids a loader pass. Only a miss
        /// falls through to the creating and refreshing lookup. Returns null when the id is unknown
        /// even after the refresh.
        /// </summary>
        internal SEID GetRepositorySeid(uint orgId, RepId repId, int seidId)
        {
            if (mbIsMultInstanceServer)
            {
                SEID resultFromGlobalCache;

                if (TryGetRepositorySeidIfAlreadyCached(
                    orgId, repId, seidId, out resultFromGlobalCache))
                    return resultFromGlobalCache;
            }

            SEID result;
            if (GetRepositoryCache(orgId, repId)
                .TryGetDirect(seidId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Does nothing when the repository cache was never created; a later getter then builds it
        /// through mBuildRepositoryCache instead.
        /// </summary>
        internal void SetRepositorySeid(uint orgId, RepId repId, int seidId, SEID seid)
        {
            ThreadSafeBidirectionalCache<int, SEID> repositoryCache;

            if (!mCachesContainer.TryGetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid, out repositoryCache))
                return;

            repositoryCache.Set(seidId, seid);
        }

        internal bool TryRepositoriesGetSeidId(uint orgId, SEID seid, out int seidId)
        {
            return GetRepositoriesCache(orgId).TryGetReverse(seid, out seidId);
        }

        internal List<SEID> GetAllSeidsForRepositories(uint orgId)
        {
            return GetRepositoriesCache(orgId).GetAllDirectValues();
        }

        /// <summary>
        /// Unlike GetRepositorySeid there is no fast path, so the organization cache is always
        /// refreshed before the lookup.
        /// </summary>
        internal SEID GetRepositoriesSeid(uint orgId, int seidId)
        {            
            SEID result;
            if (GetRepositoriesCache(orgId).TryGetDirect(seidId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Like SetRepositorySeid, this is skipped when the organization cache does not exist yet.
        /// </summary>
        internal void SetRepositoriesSeid(uint orgId, int seidId, SEID seid)
        {
            ThreadSafeBidirectionalCache<int, SEID> repositoriesCache;

            if (!mCachesContainer.TryGetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Seid, out repositoriesCache))
                return;

            repositoriesCache.Set(seidId, seid);
        }

        /// <summary>
        /// The refresh runs on every call; whether it actually reads storage is decided by the
        /// loader.
        /// </summary>
        internal ThreadSafeBidirectionalCache<int, SEID> GetRepositoriesCache(uint orgId)
        {
            ThreadSafeBidirectionalCache<int, SEID> repositoriesCache =
                mCachesContainer.GetOrganizationCache(
                    orgId, CachesContainer.OrganizationCache.Seid, mBuildRepositoriesCache);

            repositoriesCache.UpdateContentIfNeeded();
            return repositoriesCache;
        }

        internal ThreadSafeBidirectionalCache<int, SEID> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeBidirectionalCache<int, SEID> repositoryCache =
                mCachesContainer.GetRepositoryCache<ThreadSafeBidirectionalCache<int, SEID>>(
                    orgId, repId, CachesContainer.RepositoryCache.Seid, mBuildRepositoryCache);

            repositoryCache.UpdateContentIfNeeded();
            return repositoryCache;
        }

        internal void ClearRepositoryCache(uint orgId, RepId repId)
        {
            mCachesContainer.ClearRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid);
        }

        /// <summary>
        /// Builds the organization cache from rows the caller already read, with both dictionaries
        /// sized to the row count, and stores it in the container. For example, 3 rows give
        /// dictionaries with capacity 3 holding up to 3 entries each, or fewer if ids or SEIDs
        /// repeat.
        /// </summary>
        internal ThreadSafeBidirectionalCache<int, SEID> InitializeRepositoriesSeidsCache(
            uint orgId,
            List<SeidRow> seidRows,
            long readOffset,
            DateTime readTime)
        {
            Dictionary<int, SEID> seidCache = new Dictionary<int, SEID>(seidRows.Count);
            Dictionary<SEID, int> seidIdCache = new Dictionary<SEID, int>(seidRows.Count);

            FillSeidIdCaches.AddSeids(seidRows, seidCache, seidIdCache);

            ThreadSafeBidirectionalCache<int, SEID> result;

            // On a single instance the loader is null, so UpdateContentIfNeeded on this cache
            // returns false and its content is only changed through Set.
            if (!mbIsMultInstanceServer)
            {
                result = ThreadSafeBidirectionalCache<int, SEID>
                    .BuildWithContent(
                        seidCache, seidIdCache, null);

                mCachesContainer.SetOrganizationCache(
                    orgId, CachesContainer.OrganizationCache.Seid, result);

                return result;
            }

            SeidUpdateLoader seidLoader =
                new SeidUpdateLoader(
                    mStorageFiles.GetRepositoriesSeidFile(orgId));

            // Hands the loader the offset and time of the caller's read, so the loader starts from
            // the state that matches the rows supplied here.
            seidLoader.SetAlreadyReadContent(readOffset, readTime);

            result = ThreadSafeBidirectionalCache<int, SEID>
                .BuildWithContent(
                    seidCache,
                    seidIdCache,
                    seidLoader);

            mCachesContainer.SetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Seid, result);

            return result;
        }

        /// <summary>
        /// Same steps as InitializeRepositoriesSeidsCache, but for one repository's SEID file and
        /// container slot.
        /// </summary>
        internal ThreadSafeBidirectionalCache<int, SEID> InitializeRepositorySeidsCache(
            uint orgId,
            RepId repId,
            List<SeidRow> seidRows,
            long readOffset,
            DateTime readTime)
        {
            Dictionary<int, SEID> seidCache = new Dictionary<int, SEID>(seidRows.Count);
            Dictionary<SEID, int> seidIdCache = new Dictionary<SEID, int>(seidRows.Count);

            FillSeidIdCaches.AddSeids(seidRows, seidCache, seidIdCache);

            ThreadSafeBidirectionalCache<int, SEID> result;

            if (!mbIsMultInstanceServer)
            {
                result = ThreadSafeBidirectionalCache<int, SEID>
                    .BuildWithContent(
                        seidCache, seidIdCache, null);

                mCachesContainer.SetRepositoryCache(
                    orgId, repId, CachesContainer.RepositoryCache.Seid, result);

                return result;
            }

            SeidUpdateLoader seidLoader =
                new SeidUpdateLoader(
                    mStorageFiles.GetRepositorySeidFile(orgId, repId));

            seidLoader.SetAlreadyReadContent(readOffset, readTime);

            result = ThreadSafeBidirectionalCache<int, SEID>
                .BuildWithContent(
                    seidCache,
                    seidIdCache,
                    seidLoader);

            mCachesContainer.SetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid, result);

            return result;
        }

        /// <summary>
        /// Peeks at an existing repository cache only, with no creation and no refresh. Returns
        /// false with a null SEID when the cache is absent or lacks the id.
        /// </summary>
        bool TryGetRepositorySeidIfAlreadyCached(
            UInt32 orgId, RepId repId, int seidId, out SEID result)
        {
            ThreadSafeBidirectionalCache<int, SEID> repositoryCache;

            if (!mCachesContainer.TryGetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Seid, out repositoryCache))
            {
                result = null;
                return false;
            }

            return repositoryCache.TryGetDirect(seidId, out result);
        }
    }
}
