using System;
using System.Collections;
using System.Threading;

namespace Codice.CM.Server
{
    /// <summary>
    /// Size-limited cache keyed by long that evicts the oldest-used entries in batches once the
    /// entry count reaches Capacity.
    /// </summary>
    public class LRUCache : IBaseCache
    {
        public LRUCache(string name)
        {
            log.DebugFormat("Creating LRUCache [{0}]", name);
            mName = name;
        }

        public int Capacity{
            get{
                mPropLock.AcquireReaderLock(-1);

                try
                {
                    return mCapacity;
                }
                finally
                {
                    mPropLock.ReleaseReaderLock();
                }
            }
            set{
                mPropLock.AcquireWriterLock(-1);

                try
                {
                    mCapacity = value;
                }
                finally
                {
                    mPropLock.ReleaseWriterLock();
                }

                // Shrinking the capacity trims at once: with 10000 entries and a new capacity of
                // 8000, it removes 10000 - 8000 + 2000 = 4000, leaving room below the limit.
                mHashLock.AcquireWriterLock(-1);

                try
                {
                    // The property lock was released above, so Capacity and Deletion are read
                    // again under their own lock here.
                    if (mHash.Count >= Capacity)
                    {
                        CleanUp(mHash.Count - Capacity + Deletion);
                    }
                }
                finally
                {
                    mHashLock.ReleaseWriterLock();
                }
            }
        }

        public int Deletion{
            get{
                mPropLock.AcquireReaderLock(-1);

                try
                {
                    return mDeletion;
                }
                finally
                {
                    mPropLock.ReleaseReaderLock();
                }
            }
            set{
                mPropLock.AcquireWriterLock(-1);

                try
                {
                    mDeletion = value;
                }
                finally
                {
                    mPropLock.ReleaseWriterLock();
                }
            }
        }

        public void Add(long key, object o)
        {
            mHashLock.AcquireWriterLock(-1);

            try
            {
                // Eviction runs before insertion, so the count can reach Capacity but a full cache
                // drops Deletion entries (2000 by default) at once rather than one per add.
                if (mHash.Count >= Capacity)
                {
                    CleanUp(Deletion);
                }

                // Re-adding an existing key replaces its node and resets its timestamp, without
                // counting as a new entry.
                mHash[key] = new LRUNode(o);
            }
            finally
            {
                mHashLock.ReleaseWriterLock();
            }
        }

        public object Get(long key)
        {
            // Only a reader lock is taken although usage is updated; each node guards its own
            // timestamp with its own lock.
            mHashLock.AcquireReaderLock(-1);

            try
            {
                // A missing key and a stored null value both come back as null.
                if (!mHash.ContainsKey(key))
                {
                    return null;
                }

                LRUNode lruNode = mHash[key] as LRUNode;
                lruNode.UpdateUsage();
                return lruNode.o;
            }
            finally
            {
                mHashLock.ReleaseReaderLock();
            }
        }

        public void Clear()
        {
            mHashLock.AcquireWriterLock(-1);

            try
            {
                log.InfoFormat("LRU Cache {0} clearing!", mName);
                mHash.Clear();
            }
            finally
            {
                mHashLock.ReleaseWriterLock();
            }
        }

        public string GetName()
        {
            return mName;
        }

        public CacheCount GetCount()
        {
            mHashLock.AcquireReaderLock(-1);

            try
            {
                return new CacheCount(mHash.Count);
            }
            finally
            {
                mHashLock.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Caller must hold the writer lock; sorts every entry by last use, so each eviction costs
        /// a full sort of the table.
        /// </summary>
        void CleanUp(int toRemove)
        {
            ArrayList deletionList = new ArrayList();

            foreach (long key in mHash.Keys)
            {
                deletionList.Add(
                    new DeletionNode(key,
                    (mHash[key] as LRUNode).TimeStamp));
            }

            // The comparer instance carries no data; it only supplies the ordering, oldest
            // timestamp first.
            deletionList.Sort(new DeletionNode(0, 0));

            log.DebugFormat("LRU Cache {0} going to remove {1} elements",
                mName, toRemove);

            // Removal stops at the table size, so a toRemove larger than the count empties the
            // cache without error.
            for (int i = 0; i < toRemove && i < deletionList.Count; i++)
            {
                mHash.Remove((deletionList[i] as DeletionNode).key);
            }
        }

        class LRUNode
        {
            internal LRUNode(object o)
            {
                this.o = o;
                // Environment.TickCount wraps after about 24.9 days, so entries stamped after the
                // wrap sort as older than those stamped before it.
                TimeStamp = Environment.TickCount;
            }

            internal void UpdateUsage()
            {
                lock (mLock)
                {
                    TimeStamp = Environment.TickCount;
                }
            }

            internal object o;
            internal int TimeStamp;

            object mLock = new object();
        }

        class DeletionNode : IComparer
        {
            internal DeletionNode(long key, int timestamp)
            {
                this.key = key;
                TimeStamp = timestamp;
            }

            public int Compare(object x, object y)
            {
                DeletionNode xNode = x as DeletionNode;
                DeletionNode yNode = y as DeletionNode;

                if (xNode.TimeStamp < yNode.TimeStamp)
                {
                    return -1;
                }
                else if (xNode.TimeStamp > yNode.TimeStamp)
                {
                    return 1;
                }

                return 0;
            }

            internal long key;
            internal int TimeStamp;
        }

        string mName;
        int mCapacity = 10000;
        int mDeletion = 2000;
        Hashtable mHash = new Hashtable();
        ReaderWriterLock mHashLock = new ReaderWriterLock();
        ReaderWriterLock mPropLock = new ReaderWriterLock();

        static readonly Codice.LogWrapper.ILog log =
            Codice.LogWrapper.LogManager.GetLogger("Cache");
    }
}
