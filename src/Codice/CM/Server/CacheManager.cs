/*
 * Keeps one OrganizationCacheManager per organization name, compared without regard to case. It
 * routes each lookup and registration to the manager of the organization in the current
 * OrganizationContext. A single process-wide reader-writer lock guards the dictionary. Lookups and
 * clears take the reader side, while Add, ClearOrganization and UnregisterAll take the writer side
 * because they may add or remove managers. Readers never create a manager, so until the first Add
 * for an organization, Get returns null and GetCaches or GetAll return an empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class CacheManager
    {
        /// <summary>
        /// Post-increment under mIdLock: the first call returns 0, the next 1, and so on, with no
        /// duplicates across threads.
        /// </summary>
        public static int GetNextCacheId()
        {
            lock (mIdLock)
            {
                return mIdCache++;
            }
        }

        public static IBaseCache Get(int cacheName, RepId id)
        {
            // A timeout of -1 waits without limit.
            mRWLock.AcquireReaderLock(-1);
            try
            {
                OrganizationCacheManager orgCacheManager = GetOrganizationCacheManager(false);
                if (orgCacheManager == null)
                    return null;

                return orgCacheManager.Get(cacheName, id);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public static IBaseCache Get(int cacheName)
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                OrganizationCacheManager orgCacheManager = GetOrganizationCacheManager(false);
                if (orgCacheManager == null)
                    return null;

                return orgCacheManager.Get(cacheName);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Takes the writer lock because GetOrganizationCacheManager(true) may add a new
        /// organization to the dictionary; the result comes from that manager's Add.
        /// </summary>
        public static IBaseCache Add(int cacheName, RepId id, IBaseCache newCache)
        {
            mRWLock.AcquireWriterLock(-1);
            try
            {
                OrganizationCacheManager orgCacheManager = GetOrganizationCacheManager(true);
                return orgCacheManager.Add(cacheName, id, newCache);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        public static IBaseCache Add(int cacheName, IBaseCache newCache)
        {
            mRWLock.AcquireWriterLock(-1);
            try
            {
                OrganizationCacheManager orgCacheManager = GetOrganizationCacheManager(true);
                return orgCacheManager.Add(cacheName, newCache);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        public static List<IBaseCache> GetCaches(int cacheName)
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                // Returns a new list rather than the manager's own collection, so the caller can
                // keep using it after the lock is released.
                List<IBaseCache> retVal = new List<IBaseCache>();

                OrganizationCacheManager orgCacheManager = GetOrganizationCacheManager(false);
                if (orgCacheManager != null)
                    retVal.AddRange(orgCacheManager.GetCaches(cacheName));

                return retVal;
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// The reader lock is enough because the dictionary is not changed; only the current
        /// organization's manager is cleared.
        /// </summary>
        public static void ClearAll()
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                OrganizationCacheManager orgCacheManager = GetOrganizationCacheManager(false);
                if (orgCacheManager == null)
                    return;

                orgCacheManager.ClearAll();
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public static IList<IBaseCache> GetAll()
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                List<IBaseCache> retVal = new List<IBaseCache>();

                OrganizationCacheManager orgCacheManager = GetOrganizationCacheManager(false);
                if (orgCacheManager != null)
                    retVal.AddRange(orgCacheManager.GetAll());

                return retVal;
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Clears the caches of every organization, not only the current one, and keeps the
        /// managers registered.
        /// </summary>
        public static void ClearAllOrganizations()
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                foreach (OrganizationCacheManager orgCacheManager in mOrganizationsCache.Values)
                    orgCacheManager.ClearAll();
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public static void ClearAllOrganizationsCaches(int cacheName)
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                foreach (OrganizationCacheManager orgCacheManager in mOrganizationsCache.Values)
                    orgCacheManager.ClearCaches(cacheName);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public static void ClearAllOrganizationsCache(int cacheName)
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                foreach (OrganizationCacheManager orgCacheManager in mOrganizationsCache.Values)
                    orgCacheManager.ClearCache(cacheName);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public static void UnregisterSingleCacheForAllOrganizations(int cacheName)
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                foreach (OrganizationCacheManager orgCacheManager in mOrganizationsCache.Values)
                    orgCacheManager.UnregisterSingleCache(cacheName);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public static void UnregisterRepostioryCacheForAllOrganizations(int cacheName)
        {
            mRWLock.AcquireReaderLock(-1);
            try
            {
                foreach (OrganizationCacheManager orgCacheManager in mOrganizationsCache.Values)
                    orgCacheManager.UnregisterRepostioryCache(cacheName);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Removes the manager under the writer lock but clears it after releasing the lock, so
        /// other threads are not blocked during the clear; an unknown name returns without doing
        /// anything.
        /// </summary>
        public static void ClearOrganization(string organization)
        {
            OrganizationCacheManager orgCacheToClear = null;
            mRWLock.AcquireWriterLock(-1);
            try
            {
                if (!mOrganizationsCache.TryGetValue(organization, out orgCacheToClear))
                    return;

                mOrganizationsCache.Remove(organization);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }

            orgCacheToClear.ClearAll();
        }

        /// <summary>
        /// Unregisters each manager's caches and then empties the dictionary, so the next Add for
        /// any organization builds a new manager.
        /// </summary>
        public static void UnregisterAll()
        {
            mRWLock.AcquireWriterLock(-1);
            try
            {
                foreach (OrganizationCacheManager orgCacheManager in mOrganizationsCache.Values)
                    orgCacheManager.UnregisterAll();

                mOrganizationsCache.Clear();
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Callers must hold mRWLock, and its writer side when bAllowCreation is true, because this
        /// may add to the dictionary. Example: with a manager stored under "org1", a current
        /// organization of "ORG1" finds it through the case-insensitive comparer.
        /// </summary>
        static OrganizationCacheManager GetOrganizationCacheManager(bool bAllowCreation)
        {
            string currentOrganization = OrganizationContext.GetCurrentOrganization();

            OrganizationCacheManager orgCacheManager;
            if (mOrganizationsCache.TryGetValue(currentOrganization, out orgCacheManager))
                return orgCacheManager;

            if (!bAllowCreation)
                return null;

            orgCacheManager = new OrganizationCacheManager(currentOrganization);
            mOrganizationsCache.Add(currentOrganization, orgCacheManager);
            return orgCacheManager;
        }

        static object mIdLock = new object();
        static ReaderWriterLock mRWLock = new ReaderWriterLock();
        static int mIdCache = 0;
        static Dictionary<string, OrganizationCacheManager> mOrganizationsCache =
            new Dictionary<string, OrganizationCacheManager>(StringComparer.OrdinalIgnoreCase);
    }
}
