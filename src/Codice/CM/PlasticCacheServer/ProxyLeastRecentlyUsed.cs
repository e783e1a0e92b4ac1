/*
 * Tracks each cached segment of the proxy, keyed by server, repository, revision and segment,
 * together with its size and last use time and the total size of all entries. Each method that
 * reads or changes the entries takes the lock on mData. That lets callers record uses, evict the
 * least recently used entries with Free, remove revisions, and merge in another instance's content
 * from several threads. Free only changes this bookkeeping and returns the evicted entries.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    public class ProxyLeastRecentlyUsed
    {
        #region IMPLEMENTATION: ProxyLeastRecentlyUsed

        /// <summary>
        /// The most recent time set by Use for a new entry or by CombineContent; repeated uses of
        /// an existing entry don't change it.
        /// </summary>
        public DateTime LastUtcUse
        {
            get
            {
                lock (mData) { return mLastUtcUse; }
            }
        }

        public void Use(
            string server,
            RepId repId,
            long revId,
            ulong segment,
            DateTime utcNow,
            ulong sizeInBytes)
        {
            // The Key is built outside the lock; key matching relies on KeyEqualityComparer.
            var key = new Key(server, repId, revId, segment);
            lock (mData)
            {
                Entry entry;
                // An existing entry only moves its timestamp forward; its recorded size stays as
                // it was, even if sizeInBytes differs.
                if (mData.TryGetValue(key, out entry))
                {
                    entry.Update(utcNow);
                    return;
                }

                entry = new Entry(key, utcNow, sizeInBytes);
                mData.Add(key, entry); // Fail if already exists.
                mDataTotalBytes += entry.SizeInBytes;
                mLastUtcUse = utcNow;
            }
        }

        /// <summary>
        /// Evicts the oldest entries until at least sizeInBytes are freed or none remain, so it can
        /// free more than asked. E.g. sizes 3, 5 and 2 (oldest first) with a request of 6 evict the
        /// first two, 8 bytes in all. A request of 0 evicts nothing.
        /// </summary>
        public List<ProxyLeastRecentlyUsed.Entry> Free(ulong sizeInBytes)
        {
            lock (mData)
            {
                var retLru = mData.Values.OrderBy(e => e.LastUtcUse).ToList();

                var entriesToFree = new List<Entry>();
                ulong freed = 0;
                while (freed < sizeInBytes && retLru.Count > 0)
                {
                    freed += retLru.First().SizeInBytes;
                    entriesToFree.Add(retLru.First());
                    retLru.RemoveAt(0);
                }

                foreach (Entry e in entriesToFree)
                {
                    mData.Remove(e.Key);
                    mDataTotalBytes -= e.SizeInBytes;
                }

                return entriesToFree;
            }
        }

        /// <summary>
        /// Replaces the content with srcLru's, then re-applies this instance's entries used at or
        /// after baseDate. Absent keys are added; present keys are replaced only when this
        /// instance's entry is newer, and the total is adjusted by the size difference, e.g. 100
        /// bytes replaced by 150 adds 50. Entry objects are shared with srcLru, not copied. Returns
        /// true if any recent entries existed.
        /// </summary>
        public bool CombineContent(ProxyLeastRecentlyUsed srcLru, DateTime baseDate)
        {
            lock (mData)
            {
                // Collected before Clear, because the merge below needs them after the content has
                // been replaced.
                var recentEntries = mData.Values.Where(e => e.LastUtcUse >= baseDate).ToList();

                mData.Clear();
                mData.EnsureCapacity(srcLru.mData.Count + recentEntries.Count);

                foreach (Entry fromCopy in srcLru.mData.Values)
                {
                    mData[fromCopy.Key] = fromCopy;
                }

                mLastUtcUse = srcLru.LastUtcUse;
                mDataTotalBytes = srcLru.mDataTotalBytes;

                foreach (Entry current in recentEntries)
                {
                    Entry existingEntry;
                    if (!mData.TryGetValue(current.Key, out existingEntry))
                    {
                        mData[current.Key] = current;
                        mDataTotalBytes += current.SizeInBytes;
                        if (mLastUtcUse < current.LastUtcUse)
                            mLastUtcUse = current.LastUtcUse;
                        continue;
                    }

                    if (existingEntry.LastUtcUse >= current.LastUtcUse)
                        continue;

                    mData[current.Key] = current; // Update.
                    if (existingEntry.SizeInBytes != current.SizeInBytes)
                    {
                        mDataTotalBytes += current.SizeInBytes - existingEntry.SizeInBytes;
                    }
                    if (mLastUtcUse < current.LastUtcUse)
                        mLastUtcUse = current.LastUtcUse;
                }

                return recentEntries.Count > 0;
            }
        }

        internal void Remove(string server, RepId repId, long revId, ulong segment)
        {
            var key = new Key(server, repId, revId, segment);

            lock (mData)
            {
                Entry entry;
                if (!mData.TryGetValue(key, out entry))
                    return;

                mDataTotalBytes -= entry.SizeInBytes;

                mData.Remove(key);
            }
        }

        /// <summary>
        /// Scans every entry, so the cost grows with the whole cache, not with the size of revIds.
        /// </summary>
        internal void RemoveRevEntries(string server, RepId repId, HashSet<long> revIds)
        {
            lock (mData)
            {
                var keysToRemove = new List<Key>();
                foreach (Entry entry in mData.Values)
                {
                    if (!entry.RepId.Equals(repId))
                        continue;

                    if (!revIds.Contains(entry.RevId))
                        continue;

                    if (!entry.Server.Equals(server))
                        continue;

                    mDataTotalBytes -= entry.SizeInBytes;

                    keysToRemove.Add(entry.Key);
                }

                foreach (Key key in keysToRemove)
                {
                    mData.Remove(key);
                }
            }
        }

        public List<Entry> GetEntries()
        {
            // Returns a new list ordered oldest first; later changes to the cache don't alter the
            // list, though its Entry objects are the live ones.
            lock (mData) { return mData.Values.OrderBy(e => e.LastUtcUse).ToList(); }
        }

        public ulong GetTotalSizeInBytes()
        {
            lock (mData) { return mDataTotalBytes; }
        }

        #endregion

        #region INTERNALS: ProxyLeastRecentlyUsed

        /// <summary>
        /// Has no Equals or GetHashCode of its own, so it works as a dictionary key only through
        /// KeyEqualityComparer; with the default reference equality every new Key would miss.
        /// </summary>
        internal class Key
        {
            public readonly string Server;
            public readonly RepId RepId;
            public readonly long RevId;
            public readonly ulong Segment;

            internal Key(string server, RepId repId, long revId, ulong segment)
            {
                Server = server;
                RepId = repId;
                RevId = revId;
                Segment = segment;
            }
        }

        /// <summary>
        /// SizeInBytes is fixed at creation; only the last-use time changes afterwards.
        /// </summary>
        public class Entry
        {
            public string Server { get { return Key.Server;  } }
            public RepId RepId { get { return Key.RepId; } }
            public long RevId { get { return Key.RevId; } }
            public ulong Segment { get { return Key.Segment; } }

            internal readonly Key Key;
            internal DateTime LastUtcUse { get { return mLastUtcUse; } }

            internal readonly ulong SizeInBytes;

            internal Entry(Key key, DateTime lastUtcUse, ulong sizeInbytes)
            {
                Key = key;
                mLastUtcUse = lastUtcUse;
                SizeInBytes = sizeInbytes;
            }

            /// <summary>
            /// Earlier or equal times are ignored, so the timestamp never moves backwards.
            /// </summary>
            internal void Update(DateTime lastUtcUsed)
            {
                if (lastUtcUsed <= mLastUtcUse)
                    return;

                mLastUtcUse = lastUtcUsed;
            }

            DateTime mLastUtcUse;
        }

        class KeyEqualityComparer : IEqualityComparer<Key>
        {
            bool IEqualityComparer<Key>.Equals(Key x, Key y)
            {
                if (ReferenceEquals(x, y))
                    return true;

                if (x.RevId != y.RevId)
                    return false;

                if (x.Segment != y.Segment)
                    return false;

                if (!x.RepId.Equals(y.RepId))
                    return false;

                return x.Server.Equals(y.Server);
            }

            int IEqualityComparer<Key>.GetHashCode(Key obj)
            {
                // Each step multiplies the running hash by 33 ((h << 5) + h) and XORs in the next
                // field. Equals compares the same four fields, so equal keys hash alike.
                int hash = obj.RevId.GetHashCode();
                hash = ((hash << 5) + hash) ^ obj.Segment.GetHashCode();
                hash = ((hash << 5) + hash) ^ obj.RepId.GetHashCode();
                return ((hash << 5) + hash) ^ obj.Server.GetHashCode();
            }
        }

        /// <summary>
        /// Also serves as the lock object for every access to the entries and totals.
        /// </summary>
        readonly Dictionary<Key, Entry> mData = new Dictionary<Key, Entry>(
            new KeyEqualityComparer());

        DateTime mLastUtcUse;
        /// <summary>
        /// Sum of SizeInBytes over all entries in mData; each add, remove and replacement adjusts
        /// it.
        /// </summary>
        ulong mDataTotalBytes = 0;

        #endregion
    }
}
