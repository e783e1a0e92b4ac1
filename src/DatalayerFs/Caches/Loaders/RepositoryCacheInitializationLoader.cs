/*
 * Repository-scoped versions of the one-shot loaders. They behave the same way, but pass both the
 * organization id and the repository id stored at construction to the filler. One class fills a
 * single dictionary and the other a direct/reverse pair. Each fills on its first
 * UpdateContentIfNeeded call and reports no change afterwards.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;

namespace DatalayerFs.Caches.Loaders
{
    internal class RepositoryBidirectionalCacheInitializationLoader<T1, T2> : ThreadSafeBidirectionalCache<T1, T2>.ILoader
    {
        internal interface IUpdateCaches
        {
            void Update(uint orgId, RepId repId, Dictionary<T1, T2> directCache, Dictionary<T2, T1> reverseCache);
        }

        internal RepositoryBidirectionalCacheInitializationLoader(uint orgId, RepId repId, IUpdateCaches updateCaches)
        {
            mOrgId = orgId;
            mRepId = repId;
            mUpdateCaches = updateCaches;
        }

        bool ThreadSafeBidirectionalCache<T1, T2>.ILoader.UpdateContentIfNeeded(
            Dictionary<T1, T2> directCache,
            Dictionary<T2, T1> reverseCache)
        {
            // Returning false tells the calling cache that nothing changed.
            if (mbIsInitialized)
                return false;

            directCache.Clear();
            reverseCache.Clear();

            // The filler receives both dictionaries empty.
            mUpdateCaches.Update(mOrgId, mRepId, directCache, reverseCache);
            // Set only after Update returns, so a filler that throws leaves the loader to clear
            // and retry on the next call.
            mbIsInitialized = true;
            return true;
        }

        private readonly uint mOrgId;
        private readonly RepId mRepId;
        private readonly IUpdateCaches mUpdateCaches;

        private bool mbIsInitialized;
    }

    internal class RepositoryCacheInitializationLoader<T1, T2> : ThreadSafeCache<T1, T2>.ILoader
    {
        internal interface IUpdateCache
        {
            void Update(uint orgId, RepId repId, Dictionary<T1, T2> cache);
        }

        internal RepositoryCacheInitializationLoader(uint orgId, RepId repId, IUpdateCache updateCache)
        {
            mOrgId = orgId;
            mRepId = repId;
            mUpdateCache = updateCache;
        }

        bool ThreadSafeCache<T1, T2>.ILoader.UpdateContentIfNeeded(Dictionary<T1, T2> cache)
        {
            if (mbIsInitialized)
                return false;

            // Emptied first, so any entries from before are dropped.
            cache.Clear();

            mUpdateCache.Update(mOrgId, mRepId, cache);
            // Set only after Update returns, so if Update throws, the next call clears and reloads
            // again.
            mbIsInitialized = true;
            return true;
        }

        private readonly uint mOrgId;
        private readonly RepId mRepId;
        private readonly IUpdateCache mUpdateCache;

        private bool mbIsInitialized;
    }
}
