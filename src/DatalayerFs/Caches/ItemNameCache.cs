/*
 * Supplies the per-repository ThreadSafeBidirectionalCache<string, uint> kept in the ItemName slot
 * of a CachesContainer; it is built on first request by the factory passed to the private
 * constructor. Build chooses the loader per repository: an ItemNameUpdateLoader over the
 * repository's item name file on a multi-instance server, otherwise a
 * RepositoryBidirectionalCacheInitializationLoader wrapping an ItemNameLoader. BuildWithoutLoader
 * uses a null loader.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    public class ItemNameCache
    {
        private ItemNameCache(
            Func<uint, RepId, ThreadSafeBidirectionalCache<string, uint>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        public static ItemNameCache BuildWithoutLoader(CachesContainer cachesContainer)
        {
            return new ItemNameCache(
                (uint orgId, RepId repId) =>
                    ThreadSafeBidirectionalCache<string, uint>.Build(null), cachesContainer);
        }

        public static ItemNameCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new ItemNameCache((uint orgId, RepId repId) =>
                ThreadSafeBidirectionalCache<string, uint>.Build(
                    GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer)),
                cachesContainer);
        }

        public ThreadSafeBidirectionalCache<string, uint> GetRepositoryCache(
            uint orgId, RepId repId)
        {
            var result =
                mCachesContainer.GetRepositoryCache<ThreadSafeBidirectionalCache<string, uint>>(
                    orgId, repId, CachesContainer.RepositoryCache.ItemName, mBuildCache);

            // Called on each fetch, so an already stored instance still goes through the loader's
            // update check before it is returned.
            result.UpdateContentIfNeeded();
            return result;
        }

        private static ThreadSafeBidirectionalCache<string, uint>.ILoader GetCacheLoader(
            uint orgId, RepId repId, StorageFiles storageFiles, bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
                return new ItemNameUpdateLoader(storageFiles.GetRepositoryItemNameFile(orgId, repId));

            return new RepositoryBidirectionalCacheInitializationLoader<string, uint>(
                orgId, repId, new ItemNameLoader(storageFiles));
        }

        readonly Func<uint, RepId, ThreadSafeBidirectionalCache<string, uint>> mBuildCache;
        readonly CachesContainer mCachesContainer;
    }
}
