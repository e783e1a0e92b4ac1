/*
 * In-memory map from item GUID to its LockInfo, registered in CacheManager under its own cache id.
 * The map is filled lazily from the current organization's LocksStorage. The constructor and every
 * operation except GetCount load it first if needed. Clear empties it and resets the flag, so the
 * next access rereads the file. All access synchronizes on the dictionary itself.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server
{
    internal class LocksCache : IBaseCache
    {
        public string GetName()
        {
            return "LockedItemsCache";
        }

        internal static LocksCache Get()
        {
            LocksCache cache = CacheManager.Get(
                LockCacheRange) as LocksCache;

            if (cache == null)
            {
                cache = new LocksCache();

                // The constructor has already read the storage file, so the first Get pays the
                // load cost.
                cache = (LocksCache)CacheManager.Add(
                    LockCacheRange, cache);
            }

            return cache;
        }

        static readonly int LockCacheRange =
            CacheManager.GetNextCacheId();

        LocksCache()
        {
            mCache = new Dictionary<Guid, LockInfo>();
            Initialize();
        }

        public void AddLocks(List<LockInfo> locks)
        {
            lock (mCache)
            {
                Initialize();

                foreach (LockInfo lockInfo in locks)
                    mCache[lockInfo.ItemLock.ItemGuid] = lockInfo;
            }
        }

        public List<LockInfo> FindLocks(System.Collections.Generic.IList<LockItem> locks)
        {
            lock (mCache)
            {
                Initialize();

                List<LockInfo> lockInfoList = new List<LockInfo>();

                foreach (LockItem lockItem in locks)
                {
                    LockInfo info;
                    // Only items with an entry are returned; an empty list means none of the
                    // requested items is locked.
                    if (mCache.TryGetValue(lockItem.ItemGuid, out info))
                    {
                        lockInfoList.Add(info);
                    }
                }

                return lockInfoList;
            }
        }

        public void RemoveLocks(IList<LockItem> locks)
        {
            lock (mCache)
            {
                Initialize();

                foreach (LockItem lockItem in locks)
                    mCache.Remove(lockItem.ItemGuid);
            }
        }

        public List<LockInfo> GetLocks()
        {
            lock (mCache)
            {
                Initialize();

                // A copy, so callers can enumerate it after the lock is released even while the
                // cache changes.
                return new List<LockInfo>(mCache.Values);
            }
        }

        public CacheCount GetCount()
        {
            lock (mCache)
            {
                // Does not load, so it reports zero before the first load or right after Clear.
                return new CacheCount(mCache.Count);
            }
        }

        public void Clear()
        {
            lock (mCache)
            {
                mCache.Clear();
                mbInitialized = false;
            }
        }

        void Initialize()
        {
            // Monitor locks are re-entrant, so calling this from methods already holding mCache
            // does not block.
            lock (mCache)
            {
                if (mbInitialized)
                    return;

                List<LockInfo> locks = LocksStorage.Get().ReadLocks();

                // If the file has duplicate GUIDs, the last line's entry is the one kept.
                foreach (LockInfo lockInfo in locks)
                    mCache[lockInfo.ItemLock.ItemGuid] = lockInfo;

                mbInitialized = true;
            }
        }

        bool mbInitialized = false;
        Dictionary<Guid, LockInfo> mCache;
    }
}
