/*
 * Keeps a map of changeset ids to the UTC time each was added, answers whether an id is present,
 * and drops entries older than ten minutes. Pruning is lazy. AddDeletedCset calls CleanOutOfDate
 * only once the count passes a moving limit, and each cleanup resets that limit from the number of
 * entries that survive, which spreads the pruning cost across many adds.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Data.TreeReader.Cache.Local
{
    internal class RecentlyDeletedCsets
    {
        internal void AddDeletedCset(long csetId)
        {
            // The test is strictly greater than. With the initial limit of 10, the first cleanup
            // runs on the add that finds 11 entries already stored. Re-adding an id only refreshes
            // its timestamp.
            if (mDeletedCsets.Count > mLimitToRefresh)
                CleanOutOfDate();

            mDeletedCsets[csetId] = DateTime.UtcNow;
        }

        internal bool IsDeletedCset(long csetId)
        {
            return mDeletedCsets.ContainsKey(csetId);
        }

        internal void CleanOutOfDate()
        {
            if (mDeletedCsets.Count == 0)
                return;

            IList<long> changesetsToClean = GetChangesetToClean();

            foreach (long csetToClean in changesetsToClean)
                mDeletedCsets.Remove(csetToClean);

            // Example: 7 survivors give a limit of max(14, 10) = 14, and 3 survivors give 10.
            // Doubling stops a map full of fresh entries from being rescanned on every add.
            mLimitToRefresh = Math.Max(mDeletedCsets.Count * 2, MIN_LIMIT_TO_REFRESH);
        }

        IList<long> GetChangesetToClean()
        {
            IList<long> changesetsToClean = new List<long>();

            DateTime changesetLimitDate = DateTime.UtcNow.Subtract(
                TimeSpan.FromSeconds(SECONDS_TO_PRESERVE_DELETED_CSETS));

            foreach (KeyValuePair<long, DateTime> entry in mDeletedCsets)
            {
                // An entry stamped exactly at the cutoff is removed. Keys are collected first
                // because removing from a Dictionary while enumerating it throws.
                if (entry.Value > changesetLimitDate)
                    continue;

                changesetsToClean.Add(entry.Key);
            }

            return changesetsToClean;
        }

        int mLimitToRefresh = MIN_LIMIT_TO_REFRESH;
        Dictionary<long, DateTime> mDeletedCsets = new Dictionary<long, DateTime>();

        const int MIN_LIMIT_TO_REFRESH = 10;
        const int SECONDS_TO_PRESERVE_DELETED_CSETS = 600;
    }
}
