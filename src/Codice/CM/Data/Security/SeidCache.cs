/*
 * Caches SEID-to-id mappings in memory, one cache for the shared repositories database and one for
 * each repository, both registered with CacheManager. Each holder gets its cache from CacheManager
 * and creates and adds it on a miss. SeidCache keeps two dictionaries, SEID to id and id to SEID,
 * behind a ReaderWriterLock: lookups take the reader lock, and SetSeid and Clear take the writer
 * lock. Here -1 means "no id" and null means "no SEID".
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.Security
{
    /// <summary>
    /// Each instance gets its own cache id from CacheManager when it is constructed, so callers
    /// must share one instance to share one cache.
    /// </summary>
    public class RepositoriesSeidCache
    {
        public SeidCache GetCache()
        {
            SeidCache cache = (SeidCache)CacheManager.Get(
                    REPOSITORIES_CACHE_NAME);

            if (cache != null)
                return cache;

            // The value returned by Add is the one handed back, whatever CacheManager registered
            // under that id.
            return (SeidCache)CacheManager.Add(
                    REPOSITORIES_CACHE_NAME, new SeidCache("SeidCache-Repositories"));
        }

        public void UnregisterForAllOrganizations()
        {
            CacheManager.UnregisterSingleCacheForAllOrganizations(REPOSITORIES_CACHE_NAME);
        }

        readonly int REPOSITORIES_CACHE_NAME = CacheManager.GetNextCacheId();
    }

    /// <summary>
    /// Same lookup-or-add pattern as above, but keyed by repository, so each repository gets its
    /// own SeidCache.
    /// </summary>
    public class RepositorySeidCache
    {
        public SeidCache GetCache(RepId repId)
        {
            SeidCache cache = (SeidCache)CacheManager.Get(
                    REPOSITORY_CACHE_NAME, repId);

            if (cache != null)
                return cache;

            return (SeidCache)CacheManager.Add(
                    REPOSITORY_CACHE_NAME, 
                        repId, 
                        new SeidCache("SeidCache-RepId:" + repId.ToString()));
        }

        public void UnregisterForAllOrganizations()
        {
            CacheManager.UnregisterRepostioryCacheForAllOrganizations(REPOSITORY_CACHE_NAME);
        }

        readonly int REPOSITORY_CACHE_NAME = CacheManager.GetNextCacheId();
    }

    public class SeidCache : IBaseCache
    {
        /// <summary>
        /// Looks up the SEID's id and returns the SEID stored under that id, which is the one last
        /// passed to SetSeid for it; on any miss the argument comes back unchanged.
        /// </summary>
        public SEID TranslateSeidReference(SEID seid)
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);

            try
            {
                return TranslateSeidFromCache(seid);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public long GetSeidId(SEID seid)
        {
            // A null SEID returns -1 without taking the lock.
            if (seid == null)
                return -1;

            mRWLock.AcquireReaderLock(Timeout.Infinite);

            try
            {
                return GetSeidIdFromCache(seid);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public SEID GetSeid(long seidId)
        {
            // -1 is the "no id" value, so it returns null without a lookup.
            if (seidId == -1)
                return null;

            mRWLock.AcquireReaderLock(Timeout.Infinite);

            try
            {
                SEID cachedSeid;

                if (!mSeidCache.TryGetValue(seidId, out cachedSeid))
                    return null;

                return cachedSeid;
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Writes both directions and overwrites existing keys, so setting the same pair again does
        /// no harm.
        /// </summary>
        public void SetSeid(long seidId, SEID seid)
        {
            mRWLock.AcquireWriterLock(Timeout.Infinite);
            try
            {
                if (mSeidIdCache.ContainsKey(seid))
                    mSeidIdCache[seid] = seidId;
                else
                    mSeidIdCache.Add(seid, seidId);

                if (mSeidCache.ContainsKey(seidId))
                    mSeidCache[seidId] = seid;
                else
                    mSeidCache.Add(seidId, seid);
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        public void Clear()
        {
            mLog.Info("Clearing SEID cache.");

            mRWLock.AcquireWriterLock(Timeout.Infinite);

            try
            {
                mSeidIdCache.Clear();
                mSeidCache.Clear();
            }
            finally
            {
                mRWLock.ReleaseWriterLock();
            }
        }

        public CacheCount GetCount()
        {
            mRWLock.AcquireReaderLock(Timeout.Infinite);
            try
            {
                // Counts only the id-to-SEID side.
                return new CacheCount(mSeidCache.Count);
            }
            finally
            {
                mRWLock.ReleaseReaderLock();
            }
        }

        public string GetName()
        {
            return mName;
        }

        internal SeidCache(string name)
        {
            mName = name;
            mRWLock = new ReaderWriterLock();
            mSeidIdCache = new Dictionary<SEID, long>();
            mSeidCache = new Dictionary<long, SEID>();
        }

        long GetSeidIdFromCache(SEID seid)
        {
            // The constructor always creates both dictionaries, so these null checks only act as
            // guards.
            if (mSeidIdCache == null)
                return -1;

            long seidId;
            if (mSeidIdCache.TryGetValue(seid, out seidId))
               return seidId;

            return -1;
        }

        SEID TranslateSeidFromCache(SEID seid)
        {
            if (mSeidCache == null)
                return seid;

            long seidId = GetSeidIdFromCache(seid);

            if (seidId == -1)
                return seid;

            SEID translatedSeid;

            if (!mSeidCache.TryGetValue(seidId, out translatedSeid))
                return seid;

            return translatedSeid;
        }

        static readonly ILog mLog = LogManager.GetLogger("Security");

        ReaderWriterLock mRWLock;
        Dictionary<SEID, long> mSeidIdCache;
        Dictionary<long, SEID> mSeidCache;
        string mName;
    }
}
