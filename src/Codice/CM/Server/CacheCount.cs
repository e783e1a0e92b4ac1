/*
 * Collects named counters for a cache and treats a list of zero or one entry as a single plain
 * count. Example: new CacheCount(5) holds one entry, so IsSimpleCount is true and GetSimpleCount
 * returns 5; after Add("x", 2), IsSimpleCount is false while GetSimpleCount still returns 5.
 */
namespace Codice.CM.Server
{
    public class CacheCount
    {
        const string COUNT = "simple-count-key";

        public class Entry
        {
            public Entry(
                string name,
                long count)
            {
                Name = name;
                Count = count;
            }

            public string Name;
            public long Count;
        }

        public CacheCount()
        {
            mCounts = new System.Collections.Generic.List<Entry>();
        }

        public CacheCount(long count):
            this()
        {
            Add(COUNT, count);
        }

        public void Add(string name, long count)
        {
            mCounts.Add(new Entry(name, count));
        }

        /// <summary>
        /// Returns a new array, so callers cannot add entries to the list through it.
        /// </summary>
        public Entry[] GetCounters()
        {
            return mCounts.ToArray();
        }

        public bool IsSimpleCount()
        {
            return mCounts.Count <= 1;
        }

        public long GetSimpleCount()
        {
            if (mCounts.Count == 0)
                return 0;

            return mCounts[0].Count;
        }

        System.Collections.Generic.List<Entry> mCounts;
    }
}
