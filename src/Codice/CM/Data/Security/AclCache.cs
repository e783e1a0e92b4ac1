/*
 * Keeps an in-memory map, per repository, from secured path id to SecuredPathInfo, stored in
 * CacheManager under one cache id. GetCache returns the repository's existing cache or adds a new
 * one. Each SecuredPathCache guards its dictionary with a ReaderWriterLock and an initialized
 * flag. Lookups and single inserts are ignored until AddAll has loaded the full set. Clear resets
 * the flag, so the cache serves nothing again until the next AddAll.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.Security
{
    class RepositorySecuredPathCache
    {
        internal SecuredPathCache GetCache(RepId repId)
        {
            // Looks for an existing cache first. On a miss, the instance returned by
            // CacheManager.Add is what gets returned, not necessarily the one built here.
            SecuredPathCache cache = (SecuredPathCache)CacheManager.Get(
                SECUREDPATH_CACHE_NAME, repId);
            if (cache != null)
                return cache;

            return (SecuredPathCache)CacheManager.Add(SECUREDPATH_CACHE_NAME, repId,
                new SecuredPathCache("SecurityPathCache-RepId:" + repId.ToString()));
        }

        internal void UnregisterForAllOrganizations()
        {
            CacheManager.UnregisterRepostioryCacheForAllOrganizations(SECUREDPATH_CACHE_NAME);
        }

        /// <summary>
        /// One id is drawn per RepositorySecuredPathCache instance and used as the cache name for
        /// every repository.
        /// </summary>
        readonly int SECUREDPATH_CACHE_NAME = CacheManager.GetNextCacheId();
    }

    internal class SecuredPathCache : IBaseCache
    {
        internal SecuredPathCache(string name)
        {
            mName = name;
            mRWLock = new ReaderWriterLock();
            mCache = new Dictionary<long, SecuredPathInfo>();
        }

        internal SecuredPathInfo GetSecuredPath(long id)
        {
            // An id of -1 is answered with null before any lock is taken.
            if (id == -1)
                return null;

            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Before AddAll has run, every id reads as absent. Callers that must tell "not
                // loaded" from "not found" use IsInitialized.
                if (!mbInitialized)
                    return null;

                SecuredPathInfo info;
                if (!mCache.TryGetValue(id, out info))
                    return null;

                return info;
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        internal void SetSecuredPath(SecuredPathInfo securedPath)
        {
            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Single writes are dropped until AddAll has marked the cache loaded. Once loaded,
                // an existing entry with the same Id is replaced.
                if (!mbInitialized)
                    return;

                mCache[securedPath.Id] = securedPath;
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        void IBaseCache.Clear()
        {
            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // The flag and the entries are reset under the same writer lock, so no reader sees
                // an initialized but empty map.
                mbInitialized = false;
                mCache.Clear();
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        CacheCount IBaseCache.GetCount()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Counts entries whether or not the cache is initialized; after Clear this is 0.
                return new CacheCount(mCache.Count);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        string IBaseCache.GetName()
        {
            return mName;
        }

        internal void AddAll(List<SecuredPathInfo> infos)
        {
            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Setting the flag before the loop is safe because readers are blocked by the
                // writer lock until the whole list is in. An empty list still marks the cache
                // loaded, and for duplicate ids the later item wins.
                mbInitialized = true;
                foreach (SecuredPathInfo info in infos)
                {
                    mCache[info.Id] = info;
                }
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        internal bool IsInitialized()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                return mbInitialized;
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        internal List<SecuredPathInfo> GetAll()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);

            try
            {
                // Returns a copy, so the caller can enumerate it after the reader lock is
                // released. The initialized flag is not checked here.
                return new List<SecuredPathInfo>(mCache.Values);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        ReaderWriterLock mRWLock;
        Dictionary<long, SecuredPathInfo> mCache;
        bool mbInitialized;
        string mName;
    }
}
