/*
 * Caches objects by key in a Hashtable behind a reader-writer lock, so lookups and counts can run
 * in parallel while sets, removals and clears run alone. Of the two constructor arguments, only
 * the string name is kept, and GetName returns it.
 */
using System.Collections;
using System.Threading;

namespace Codice.CM.Server
{
    public class HashCache : IBaseCache
    {
        public HashCache(long name, string sname)
        {
            mName = sname;
        }

        public object GetObject(object objId)
        {
            mLock.AcquireReaderLock(-1);

            try
            {
                // Hashtable returns null for a missing key, so callers cannot tell a miss from a
                // stored null.
                return mCache[objId];
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        public void SetObject(object objId, object obj)
        {
            mLock.AcquireWriterLock(-1);

            try
            {
                // The indexer adds or replaces, so setting an existing key overwrites it without
                // error.
                mCache[objId] = obj;
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        public void RemoveObject(object objId)
        {
            mLock.AcquireWriterLock(-1);

            try
            {
                mCache.Remove(objId);
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        public void Clear()
        {
            mLock.AcquireWriterLock(-1);
            try
            {
                mCache.Clear();
            }
            finally
            {
                mLock.ReleaseWriterLock();
            }
        }

        public CacheCount GetCount()
        {
            mLock.AcquireReaderLock(-1);

            try
            {
                // Reports a single plain count, so IsSimpleCount on the result is true.
                return new CacheCount(mCache.Count);
            }
            finally
            {
                mLock.ReleaseReaderLock();
            }
        }

        public string GetName()
        {
            return mName;
        }

        string mName;
        Hashtable mCache = new Hashtable();
        ReaderWriterLock mLock = new ReaderWriterLock();
    }
}
