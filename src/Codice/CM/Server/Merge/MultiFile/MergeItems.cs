/*
 * Assigns numeric item ids to merge conflicts and to source and destination differences. For each
 * kind it keeps a forward and a reverse dictionary, so lookups work in both directions. Ids come
 * from one counter shared by all three kinds, so an id is unique across kinds as long as only
 * generated ids are used.
 */
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge.MultiFile;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal class MergeItems
    {
        /// <summary>
        /// Returns a copied list, so the caches can change while a caller is still looping over it.
        /// </summary>
        internal List<KeyValuePair<long, Difference>> GetDstDifferenceItems()
        {
            return mCacheByDstDifferenceIds.ToList();
        }

        internal List<KeyValuePair<long, Difference>> GetSrcDifferenceItems()
        {
            return mCacheBySrcDifferenceIds.ToList();
        }

        public bool TryGetConflictItemId(MergeConflict conflict, out long itemId)
        {
            return mCacheByConflicts.TryGetValue(conflict, out itemId);
        }

        public bool TryGetOursDifferenceItemId(Difference difference, out long itemId)
        {
            return mCacheByDstDifferences.TryGetValue(difference, out itemId);
        }

        public bool TryGetTheirsDifferenceItemId(Difference difference, out long itemId)
        {
            return mCacheBySrcDifferences.TryGetValue(difference, out itemId);
        }

        internal bool TryGetConflict(long itemId, out MergeConflict conflict)
        {
            return mCacheByConflictIds.TryGetValue(itemId, out conflict);
        }

        internal bool ContainsConflictItem(MergeConflict conflict)
        {
            return mCacheByConflicts.ContainsKey(conflict);
        }

        internal long AddConflictItem(MergeConflict conflict)
        {
            // The id is taken before adding, so it reflects only the items already stored.
            long itemId = GetNextItemId();

            mCacheByConflicts.Add(conflict, itemId);
            mCacheByConflictIds.Add(itemId, conflict);

            return itemId;
        }

        /// <summary>
        /// Stores a caller-chosen id; it still counts toward GetNextItemId, so later generated ids
        /// move on by one.
        /// </summary>
        internal void AddConflictItem(MergeConflict conflict, long itemId)
        {
            mCacheByConflicts.Add(conflict, itemId);
            mCacheByConflictIds.Add(itemId, conflict);
        }

        internal long AddDstDifferenceItem(Difference difference)
        {
            long itemId = GetNextItemId();

            mCacheByDstDifferences.Add(difference, itemId);
            mCacheByDstDifferenceIds.Add(itemId, difference);

            return itemId;
        }

        internal long AddSrcDifferenceItem(Difference difference)
        {
            long itemId = GetNextItemId();

            mCacheBySrcDifferences.Add(difference, itemId);
            mCacheBySrcDifferenceIds.Add(itemId, difference);

            return itemId;
        }

        /// <summary>
        /// The next id is one past the total of stored items; for example, after two conflicts and
        /// one destination difference the next id is 4. The forward dictionaries' Add throws on a
        /// repeated conflict or difference, so no item is counted twice.
        /// </summary>
        long GetNextItemId()
        {
            return 1 + 
                mCacheByConflicts.Count +
                mCacheByDstDifferences.Count +
                mCacheBySrcDifferences.Count;
        }

        /// <summary>
        /// The Add methods always write each pair of dictionaries together, so the id-keyed and
        /// object-keyed maps stay in step.
        /// </summary>
        Dictionary<long, MergeConflict> mCacheByConflictIds =
            new Dictionary<long, MergeConflict>();

        Dictionary<MergeConflict, long> mCacheByConflicts =
            new Dictionary<MergeConflict, long>();

        Dictionary<long, Difference> mCacheByDstDifferenceIds =
            new Dictionary<long, Difference>();

        Dictionary<Difference, long> mCacheByDstDifferences =
            new Dictionary<Difference, long>();

        Dictionary<long, Difference> mCacheBySrcDifferenceIds =
            new Dictionary<long, Difference>();

        Dictionary<Difference, long> mCacheBySrcDifferences =
            new Dictionary<Difference, long>();
    }
}
