/*
 * Supplies the per-repository ThreadSafeCache<int, long> stored in the ChildItemIndex slot of a
 * CachesContainer; the factory chosen at construction decides how a missing cache is built. Build
 * picks a loader per repository: on a multi-instance server a CacheUpdateLoader over the
 * repository's child item index file, otherwise a RepositoryCacheInitializationLoader around a
 * ChildItemIndexLoader. BuildWithoutLoader builds caches with a null loader. GetRepositoryCache
 * builds on first use and runs the content update on every call, while GetRepositoryCacheToUpdate
 * only returns an existing cache.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class ChildItemIndexCache
    {
        private ChildItemIndexCache(
            Func<uint, RepId, ThreadSafeCache<int, long>> buildCache, CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        public static ChildItemIndexCache BuildWithoutLoader(
            CachesContainer cachesContainer)
        {
            return new ChildItemIndexCache(
                (uint orgId, RepId repId) => ThreadSafeCache<int, long>.Build(null),
                cachesContainer);
        }

        public static ChildItemIndexCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new ChildItemIndexCache((uint orgId, RepId repId) =>
                ThreadSafeCache<int, long>.Build(
                    GetCacheLoader(
                        orgId, repId, storageFiles, bIsMultiInstanceServer)),
                cachesContainer);
        }

        internal ThreadSafeCache<int, long> GetRepositoryCache(uint orgId, RepId repId)
        {
            var result = mCachesContainer.GetRepositoryCache<ThreadSafeCache<int, long>>(
                orgId, repId, CachesContainer.RepositoryCache.ChildItemIndex, mBuildCache);

            // Runs on every fetch, not only right after a build, so the loader gets a chance to
            // update a cache that was already stored.
            result.UpdateContentIfNeeded();
            return result;
        }

        /// <summary>
        /// Never builds a cache: it returns null when the slot is empty and skips
        /// UpdateContentIfNeeded. The lookup still creates an empty container for the repository if
        /// none exists and refreshes its LastUse.
        /// </summary>
        internal ThreadSafeCache<int, long> GetRepositoryCacheToUpdate(uint orgId, RepId repId)
        {
            ThreadSafeCache<int, long> cache;
            if (!mCachesContainer.TryGetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.ChildItemIndex, out cache))
                return null;

            return cache;
        }

        private static ThreadSafeCache<int, long>.ILoader GetCacheLoader(uint orgId, RepId repId,
            StorageFiles storageFiles, bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
            {
                return new CacheUpdateLoader<int, long>(
                    storageFiles.GetRepositoryChildItemIndexFile(orgId, repId),
                        new IdOffsetIndexLoader());
            }

            return new RepositoryCacheInitializationLoader<int, long>(
                orgId, repId, new ChildItemIndexLoader(storageFiles));
        }

        readonly Func<uint, RepId, ThreadSafeCache<int, long>> mBuildCache;
        readonly CachesContainer mCachesContainer;
    }
}
