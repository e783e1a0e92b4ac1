/*
 * Caches text files for diffing by path and evicts the least recently used ones once their summed
 * Size exceeds a total limit. A dictionary finds entries by path. A doubly linked list orders them
 * from mLastUsed, the newest, through Next to mLeastRecentlyUsed, the oldest. Both reads and
 * writes move the touched entry to the newest end through MoveToLastUsed, and SetTextFile trims
 * from the oldest end through ReduceCacheSize.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands
{
    public class CandidateTextFileLruCache
    {
        public CandidateTextFileLruCache(int maxAllowedItemSize, int maxTotalCachedSize)
        {
            // Every accepted item fits within the total, so evicting all other entries always
            // leaves room for one new file.
            if (maxAllowedItemSize > maxTotalCachedSize)
                throw new System.NotSupportedException(string.Format(
                    "The total size {0} cannot be smaller that the biggest allowed item size {1}",
                    maxTotalCachedSize, maxAllowedItemSize));

            mMaxAllowedItemSize = maxAllowedItemSize;
            mMaxTotalCachedSize = maxTotalCachedSize;
        }

        public bool TryGetTextFile(string path, out IFileDiffComparable file)
        {
            if (!mIndex.TryGetValue(path, out var entry))
            {
                file = null;
                return false;
            }

            MoveToLastUsed(entry);
            file = entry.File;
            return true;
        }

        public void SetTextFile(string path, IFileDiffComparable file)
        {
            // Oversized files are not cached, and any entry already stored under the path stays as
            // it was.
            if (file.Size > mMaxAllowedItemSize)
                return;

            // The new size is counted before eviction, so ReduceCacheSize also frees room for this
            // file.
            mCurrentCachedSize += file.Size;

            CacheEntry entry;
            if (mIndex.TryGetValue(path, out entry))
            {
                mCurrentCachedSize -= entry.File.Size;
                entry.File = file;
                MoveToLastUsed(entry);

                if (mCurrentCachedSize > mMaxTotalCachedSize)
                    ReduceCacheSize();
            }
            else
            {
                if (mCurrentCachedSize > mMaxTotalCachedSize)
                {
                    // Example with an item limit of 10 and a total of 20: A(8) and B(8) give 16,
                    // and adding C(8) makes 24. A is evicted, bringing the total back to 16, and
                    // A's node object is reused for C at the newest end.
                    entry = mLeastRecentlyUsed;
                    ReduceCacheSize();

                    // The reused node still carries its old links, so they are cleared before it
                    // is relinked.
                    entry.Previous = null;
                    entry.Next = null;
                }
                else
                {
                    entry = new CacheEntry();
                }

                entry.Path = path;
                entry.File = file;

                mIndex.Add(path, entry);

                MoveToLastUsed(entry);
            }

            // The oldest end is unset only when the list was empty before this insert, and a
            // single entry is both ends.
            if (mLeastRecentlyUsed != null)
                return;

            mLeastRecentlyUsed = mLastUsed;
        }

        void ReduceCacheSize()
        {
            while (mCurrentCachedSize > mMaxTotalCachedSize)
            {
                mCurrentCachedSize -= mLeastRecentlyUsed.File.Size;
                mIndex.Remove(mLeastRecentlyUsed.Path);
                mLeastRecentlyUsed = mLeastRecentlyUsed.Previous;

                if (mLeastRecentlyUsed == null)
                {
                    mLastUsed = null;
                    break;
                }

                mLeastRecentlyUsed.Next = null;
            }
        }

        /// <summary>
        /// An entry not yet in the list has no links, so the same unlink-and-push code also inserts
        /// it. If the entry was the oldest, its former Previous becomes the oldest.
        /// </summary>
        void MoveToLastUsed(CacheEntry entry)
        {
            if (entry == mLastUsed)
                return;

            var next = entry.Next;
            var previous = entry.Previous;

            if (next != null)
                next.Previous = entry.Previous;

            if (previous != null)
                previous.Next = entry.Next;

            entry.Previous = null;
            entry.Next = mLastUsed;

            if (mLastUsed != null)
                mLastUsed.Previous = entry;

            mLastUsed = entry;

            if (mLeastRecentlyUsed != entry)
                return;

            mLeastRecentlyUsed = previous;
        }

        class CacheEntry
        {
            internal CacheEntry Previous;
            internal CacheEntry Next;

            internal IFileDiffComparable File;
            internal string Path;
        }

        Dictionary<string, CacheEntry> mIndex = new Dictionary<string, CacheEntry>();

        int mMaxAllowedItemSize;
        int mMaxTotalCachedSize;
        int mCurrentCachedSize = 0;

        CacheEntry mLeastRecentlyUsed;
        CacheEntry mLastUsed;
    }
}
