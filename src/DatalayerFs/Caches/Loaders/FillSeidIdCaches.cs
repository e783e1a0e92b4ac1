/*
 * Fills a pair of dictionaries that map SEID row ids to SEIDs and back, building each SEID from
 * its row.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal static class FillSeidIdCaches
    {
        internal static void AddSeids(
            List<SeidRow> seidRows,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            foreach (SeidRow seidRow in seidRows)
            {
                AddSeid(seidRow, directCache, reverseCache);
            }
        }

        internal static void AddSeid(
            SeidRow seidRow,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            SEID seid = SeidRow.BuildSeid(seidRow);

            // Indexer assignment rather than Add means a repeated id or SEID overwrites the
            // earlier entry instead of throwing, and each map is overwritten independently.
            directCache[seidRow.Id] = seid;
            reverseCache[seid] = seidRow.Id;
        }
    }
}
