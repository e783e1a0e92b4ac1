/*
 * Two one-shot loaders for organization-wide caches: one fills a single dictionary and the other a
 * direct/reverse pair. Each keeps the organization id and the object that fills the cache. It
 * fills on the first UpdateContentIfNeeded call and returns false on every later one, so the
 * content is not refreshed afterwards.
 */
using System.Collections.Generic;

using DatalayerFs.Caches;

namespace DatalayerFs.Caches.Loaders
{
    internal class RepositoriesBidirectionalCacheInitializationLoader<T1, T2> : ThreadSafeBidirectionalCache<T1, T2>.ILoader
    {
        internal interface IUpdateCaches
        {
            void Update(uint orgId, Dictionary<T1, T2> directCache, Dictionary<T2, T1> reverseCache);
        }

        internal RepositoriesBidirectionalCacheInitializationLoader(uint orgId, IUpdateCaches updateCaches)
        {
            mOrgId = orgId;
            mUpdateCaches = updateCaches;
        }

        bool ThreadSafeBidirectionalCache<T1, T2>.ILoader.UpdateContentIfNeeded(
            Dictionary<T1, T2> directCache,
            Dictionary<T2, T1> reverseCache)
        {
            // Later calls report no change and leave the caches untouched.
            if (mbIsInitialized)
                return false;

            // Both directions are emptied before filling, so nothing from before survives.
            directCache.Clear();
            reverseCache.Clear();

            mUpdateCaches.Update(mOrgId, directCache, reverseCache);
            mbIsInitialized = true;
            return true;
        }

        private readonly uint mOrgId;
        private readonly IUpdateCaches mUpdateCaches;

        private bool mbIsInitialized;
    }

    internal class RepositoriesCacheInitializationLoader<T1, T2> : ThreadSafeCache<T1, T2>.ILoader
    {
        internal interface IUpdateCache
        {
            void Update(uint orgId, Dictionary<T1, T2> cache);
        }

        internal RepositoriesCacheInitializationLoader(uint orgId, IUpdateCache updateCache)
        {
            mOrgId = orgId;
            mUpdateCache = updateCache;
        }

        bool ThreadSafeCache<T1, T2>.ILoader.UpdateContentIfNeeded(Dictionary<T1, T2> cache)
        {
            if (mbIsInitialized)
                return false;

            cache.Clear();

            // The flag is set only after Update returns, so if Update throws, the next call clears
            // the cache and tries again.
            mUpdateCache.Update(mOrgId, cache);
            mbIsInitialized = true;
            return true;
        }

        private readonly uint mOrgId;
        private readonly IUpdateCache mUpdateCache;

        private bool mbIsInitialized;
    }
}
