using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;


namespace Codice.CM.Server
{
    /// <summary>
    /// Per-organization registry of caches, either one per cache name and repository or one per
    /// cache name alone.
    /// </summary>
    internal class OrganizationCacheManager
    {
        internal OrganizationCacheManager(string organization)
        {
            mOrganization = organization;
        }

        /// <summary>
        /// Returns null when either the cache name or the repository has no cache registered.
        /// </summary>
        internal IBaseCache Get(int cacheName, RepId repId)
        {
            Dictionary<RepId, IBaseCache> repositoriesCaches;

            if (!mCacheList.TryGetValue(cacheName, out repositoriesCaches))
            {
                return null;
            }

            IBaseCache cache;

            if (!repositoriesCaches.TryGetValue(repId, out cache))
            {
                return null;
            }

            return cache;
        }

        internal IBaseCache Get(int cacheName)
        {
            IBaseCache cache;

            if (!mSingleCacheList.TryGetValue(cacheName, out cache))
            {
                return null;
            }

            return cache;
        }

        /// <summary>
        /// First registration wins: if a cache already exists for this name and repository, the
        /// existing one is returned and newCache is discarded, so callers should use the returned
        /// instance.
        /// </summary>
        internal IBaseCache Add(int cacheName, RepId repId, IBaseCache newCache)
        {
            Dictionary<RepId, IBaseCache> repositoriesCaches;

            if (!mCacheList.TryGetValue(cacheName, out repositoriesCaches))
            {
                repositoriesCaches = new Dictionary<RepId, IBaseCache>();
                mCacheList[cacheName] = repositoriesCaches;
            }

            IBaseCache cache;

            if (!repositoriesCaches.TryGetValue(repId, out cache))
            {
                repositoriesCaches.Add(repId, newCache);
                return newCache;
            }

            mLog.DebugFormat("Organization '{0}' - Cache {1} for rep {2} already exists, retrieving existing one.", mOrganization,
                    cacheName, repId);
            return cache;
        }

        /// <summary>
        /// Same first-wins rule as the per-repository overload, for caches that are not tied to a
        /// repository.
        /// </summary>
        internal IBaseCache Add(int cacheName, IBaseCache newCache)
        {
            IBaseCache cache;

            if (!mSingleCacheList.TryGetValue(cacheName, out cache))
            {
                mSingleCacheList.Add(cacheName, newCache);
                return newCache;
            }

            mLog.DebugFormat("Organization '{0}' - Cache {1} already exists, retrieving existing one.", mOrganization,
                    cacheName);
            return cache;
        }

        /// <summary>
        /// Returns a new list each call; an unknown name gives an empty list rather than null.
        /// </summary>
        internal List<IBaseCache> GetCaches(int cacheName)
        {
            List<IBaseCache> result = new List<IBaseCache>();

            Dictionary<RepId, IBaseCache> repCaches;
            if (mCacheList.TryGetValue(cacheName, out repCaches))
                result.AddRange(repCaches.Values);

            return result;
        }

        internal void ClearCaches(int cacheName)
        {
            Dictionary<RepId, IBaseCache> repCaches;
            if (!mCacheList.TryGetValue(cacheName, out repCaches))
                return;

            foreach (IBaseCache cache in repCaches.Values)
            {
                cache.Clear();
            }
        }

        internal void ClearCache(int cacheName)
        {
            IBaseCache cache;
            if (!mSingleCacheList.TryGetValue(cacheName, out cache))
            {
                return;
            }

            cache.Clear();
        }

        /// <summary>
        /// Drops the registration without clearing the caches, unlike UnregisterAll.
        /// </summary>
        internal void UnregisterRepostioryCache(int cacheName)
        {
            mCacheList.Remove(cacheName);
        }

        internal void UnregisterSingleCache(int cacheName)
        {
            mSingleCacheList.Remove(cacheName);
        }

        /// <summary>
        /// Clears contents first so any other holders of these cache objects see them emptied, then
        /// forgets them.
        /// </summary>
        internal void UnregisterAll()
        {
            ClearAll();

            mCacheList.Clear();
            mSingleCacheList.Clear();
        }

        internal void ClearAll()
        {
            foreach (Dictionary<RepId, IBaseCache> repositoryCaches in mCacheList.Values)
            {
                foreach (IBaseCache cache in repositoryCaches.Values)
                {
                    cache.Clear();
                }
            }

            foreach (IBaseCache cache in mSingleCacheList.Values)
            {
                cache.Clear();
            }
        }

        internal IList<IBaseCache> GetAll()
        {
            List<IBaseCache> result = new List<IBaseCache>();

            foreach (Dictionary<RepId, IBaseCache> repositoryCaches in mCacheList.Values)
            {
                result.AddRange(repositoryCaches.Values);
            }

            result.AddRange(mSingleCacheList.Values);

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("Cache");

        readonly string mOrganization;

        /// <summary>
        /// None of these dictionaries is locked here, so concurrent Add and Get calls must be
        /// serialized by the caller.
        /// </summary>
        Dictionary<int, Dictionary<RepId, IBaseCache>> mCacheList = new Dictionary<int, Dictionary<RepId, IBaseCache>>(40);
        Dictionary<int, IBaseCache> mSingleCacheList = new Dictionary<int, IBaseCache>(40);
    }
}
