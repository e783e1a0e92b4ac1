using System.Collections.Generic;

namespace Codice.Utils
{
    /// <summary>
    /// Grows dictionaries ahead of bulk adds, so that a cache being filled is rehashed once
    /// instead of on every doubling.
    /// </summary>
    public static class ResizeDictionary
    {
        public static void EnsureCapacityForAdding<TKey, TValue>(
            int numNewEntries, Dictionary<TKey, TValue> dictionary)
        {
            dictionary.EnsureCapacity(dictionary.Count + numNewEntries);
        }

        /// <summary>
        /// Leaves room for half as many entries again, for the adds that follow a full load.
        /// </summary>
        public static void EnsureCapacityForAddingPlusFreeSpace<TKey, TValue>(
            int numNewEntries, Dictionary<TKey, TValue> dictionary)
        {
            int needed = dictionary.Count + numNewEntries;
            dictionary.EnsureCapacity(needed + needed / 2);
        }

        /// <summary>
        /// Doubles the capacity when the next add would rehash. Returns whether it grew.
        /// </summary>
        public static bool ResizeIfFull<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
        {
            if (dictionary.Count < dictionary.EnsureCapacity(0))
                return false;

            dictionary.EnsureCapacity(dictionary.Count * 2 + 1);
            return true;
        }

        public static bool ResizeIfNeededForAdding<TKey, TValue>(
            int numNewEntries, Dictionary<TKey, TValue> dictionary)
        {
            int needed = dictionary.Count + numNewEntries;
            if (needed <= dictionary.EnsureCapacity(0))
                return false;

            dictionary.EnsureCapacity(needed * 2);
            return true;
        }
    }
}
