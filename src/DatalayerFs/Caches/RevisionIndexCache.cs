/*
 * Hands out per-repository int-to-long caches held in the shared CachesContainer, creating one on
 * first request through a factory chosen at Build time. On a multi-instance server the cache is
 * fed by a CacheUpdateLoader over the repository revisions index file with an IdOffsetIndexLoader.
 * Otherwise a RepositoryCacheInitializationLoader with a RevisionIndexLoader fills it. Readers get
 * a cache refreshed through UpdateContentIfNeeded, while the update path gets only an already
 * existing cache, or null.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    internal class RevisionIndexCache
    {
        /// <summary>
        /// Factory the container calls to create a missing cache, capturing the storage files and
        /// server mode from Build.
        /// </summary>
        private readonly Func<uint, RepId, ThreadSafeCache<int, long>> mBuildCache;

        private readonly CachesContainer mCachesContainer;

        private RevisionIndexCache(
            Func<uint, RepId, ThreadSafeCache<int, long>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        internal static RevisionIndexCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new RevisionIndexCache(
                (orgId, repId) => ThreadSafeCache<int, long>.Build(
                    GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer)),
                cachesContainer);
        }

        /// <summary>
        /// Creates the cache if it is absent, then lets its loader refresh it before returning it.
        /// </summary>
        internal ThreadSafeCache<int, long> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, long> repositoryCache =
                mCachesContainer.GetRepositoryCache(
                    orgId, repId,
                    CachesContainer.RepositoryCache.RevisionIndex,
                    mBuildCache);

            repositoryCache.UpdateContentIfNeeded();
            return repositoryCache;
        }

        /// <summary>
        /// Neither creates nor refreshes anything: callers must handle null when no cache has been
        /// built for the repository yet.
        /// </summary>
        internal ThreadSafeCache<int, long> GetRepositoryCacheToUpdate(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, long> repositoryCache;

            if (mCachesContainer.TryGetRepositoryCache(
                    orgId, repId,
                    CachesContainer.RepositoryCache.RevisionIndex,
                    out repositoryCache))
                return repositoryCache;

            return null;
        }

        static ThreadSafeCache<int, long>.ILoader GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            // The loader is chosen per created cache from the server mode captured at Build.
            if (bIsMultiInstanceServer)
                return new CacheUpdateLoader<int, long>(
                    storageFiles.GetRepositoryRevisionsIndexFile(orgId, repId),
                    new IdOffsetIndexLoader());

            return new RepositoryCacheInitializationLoader<int, long>(
                orgId, repId, new RevisionIndexLoader(storageFiles));
        }
    }
}
