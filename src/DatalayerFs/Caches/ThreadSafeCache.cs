/*
 * Provides two lock-guarded dictionary caches with pluggable loaders: ThreadSafeBidirectionalCache
 * keeps a direct and a reverse map, and ThreadSafeCache keeps a single map. Each instance
 * serializes reads, writes and refreshes on its own private lock object. UpdateContentIfNeeded
 * hands the live dictionaries to the loader while holding that lock, so lookups wait for a refresh
 * to finish. A null loader turns refresh into a no-op that returns false. Methods returning
 * collections copy into new lists, so callers can enumerate them outside the lock.
 */
using System.Collections.Generic;

using Codice.Utils;

namespace DatalayerFs.Caches
{
    public class ThreadSafeBidirectionalCache<T1, T2>
        : IUpdateCacheContent
    {
        /// <summary>
        /// Implementations mutate the dictionaries passed in while the cache's lock is held, and
        /// report through the return value whether an update ran.
        /// </summary>
        public interface ILoader
        {
            bool UpdateContentIfNeeded(
                Dictionary<T1, T2> directCache,
                Dictionary<T2, T1> reverseCache);
        }

        private ThreadSafeBidirectionalCache(
            Dictionary<T1, T2> directCache,
            Dictionary<T2, T1> reverseCache,
            ILoader loader)
        {
            mLoader = loader;
            mDirectCache = directCache;
            mReverseCache = reverseCache;
        }

        private readonly ILoader mLoader;
        private Dictionary<T1, T2> mDirectCache;
        private Dictionary<T2, T1> mReverseCache;
        private readonly object mSyncLock = new object();

        public static ThreadSafeBidirectionalCache<T1, T2> Build(
            ILoader loader)
        {
            return new ThreadSafeBidirectionalCache<T1, T2>(
                new Dictionary<T1, T2>(),
                new Dictionary<T2, T1>(),
                loader);
        }

        /// <summary>
        /// Adopts the given dictionaries as they are, without copying; any other reference to them
        /// would bypass the lock.
        /// </summary>
        public static ThreadSafeBidirectionalCache<T1, T2> BuildWithContent(
            Dictionary<T1, T2> directCache,
            Dictionary<T2, T1> reverseCache,
            ILoader loader)
        {
            return new ThreadSafeBidirectionalCache<T1, T2>(directCache, reverseCache, loader);
        }

        public bool UpdateContentIfNeeded()
        {
            lock (mSyncLock)
            {
                if (mLoader == null)
                    return false;

                return mLoader.UpdateContentIfNeeded(mDirectCache, mReverseCache);
            }
        }

        public bool TryGetDirect(T1 value1, out T2 value2)
        {
            lock (mSyncLock)
                return mDirectCache.TryGetValue(value1, out value2);
        }

        public bool TryGetReverse(T2 value2, out T1 value1)
        {
            lock (mSyncLock)
                return mReverseCache.TryGetValue(value2, out value1);
        }

        /// <summary>
        /// Overwrites existing keys. The reverse map is resized only when the direct map was,
        /// keeping both in step. If value1 previously mapped to another value, that value's reverse
        /// entry is not removed.
        /// </summary>
        internal void Set(T1 value1, T2 value2)
        {
            lock (mSyncLock)
            {
                if (ResizeDictionary.ResizeIfFull(mDirectCache))
                    ResizeDictionary.ResizeIfFull(mReverseCache);

                mDirectCache[value1] = value2;
                mReverseCache[value2] = value1;
            }
        }

        /// <summary>
        /// Snapshot copy, so later changes to the cache do not affect the returned list.
        /// </summary>
        internal List<T2> GetAllDirectValues()
        {
            lock (mSyncLock)
                return new List<T2>(mDirectCache.Values);
        }

        internal bool ContainsDirectKey(T1 value1)
        {
            lock (mSyncLock)
                return mDirectCache.ContainsKey(value1);
        }

        internal bool ContainsReverseKey(T2 value2)
        {
            lock (mSyncLock)
                return mReverseCache.ContainsKey(value2);
        }
    }

    public class ThreadSafeCache<T1, T2> : IUpdateCacheContent
    {
        public interface ILoader
        {
            bool UpdateContentIfNeeded(
                Dictionary<T1, T2> cache);
        }

        private ThreadSafeCache(Dictionary<T1, T2> cache, ILoader loader)
        {
            mCache = cache;
            mLoader = loader;
        }

        private Dictionary<T1, T2> mCache;
        readonly ILoader mLoader;
        readonly object mSyncLock = new object();

        public static ThreadSafeCache<T1, T2> Build(ILoader loader)
        {
            return new ThreadSafeCache<T1, T2>(new Dictionary<T1, T2>(), loader);
        }

        public static ThreadSafeCache<T1, T2> BuildWithComparer(
            ILoader loader,
            IEqualityComparer<T1> comparer)
        {
            return new ThreadSafeCache<T1, T2>(new Dictionary<T1, T2>(comparer), loader);
        }

        public bool UpdateContentIfNeeded()
        {
            lock (mSyncLock)
            {
                if (mLoader == null)
                    return false;

                return mLoader.UpdateContentIfNeeded(mCache);
            }
        }

        internal void Set(T1 key, T2 value)
        {
            lock (mSyncLock)
            {
                // Gives ResizeDictionary the chance to grow the map before the insert, under the
                // same lock.
                ResizeDictionary.ResizeIfFull(mCache);

                mCache[key] = value;
            }
        }

        public bool TryGet(T1 key, out T2 value)
        {
            lock (mSyncLock)
                return mCache.TryGetValue(key, out value);
        }

        /// <summary>
        /// Removing a missing key is a no-op, since Dictionary.Remove just returns false.
        /// </summary>
        public void Remove(T1 key)
        {
            lock (mSyncLock)
                mCache.Remove(key);
        }

        public bool Contains(T1 key)
        {
            lock (mSyncLock)
                return mCache.ContainsKey(key);
        }

        internal List<T2> GetAllValues()
        {
            lock (mSyncLock)
                return new List<T2>(mCache.Values);
        }

        internal IList<T1> GetAllKeys()
        {
            lock (mSyncLock)
                return new List<T1>(mCache.Keys);
        }

        /// <summary>
        /// Lets a caller about to add a batch of entries grow the dictionary ahead of a series of
        /// Set calls.
        /// </summary>
        internal void EnsureCapacityForAdding(int numNewEntries)
        {
            lock (mSyncLock)
                ResizeDictionary.ResizeIfNeededForAdding(numNewEntries, mCache);
        }
    }
}
