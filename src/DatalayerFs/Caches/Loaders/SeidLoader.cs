/*
 * Fills a pair of caches mapping ints to SEIDs and back from a seid file. Which file is read
 * depends on the loader interface the caller uses: one repository's file or the organization-wide
 * repositories file. Both paths read every row at once, grow both dictionaries for the row count
 * before inserting, and then add the rows through FillSeidIdCaches.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal class SeidLoader :
        RepositoryBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches,
        RepositoriesBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches
    {
        internal SeidLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        /// <summary>
        /// Per-repository load: reads the seid file for this organization and repository.
        /// </summary>
        void RepositoryBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches.Update(
            uint orgId,
            RepId repId,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            FillSeidsCaches(
                mStorageFiles.GetRepositorySeidFile(orgId, repId),
                directCache,
                reverseCache);
        }

        /// <summary>
        /// Organization-wide load: reads the repositories seid file, which has no repository id.
        /// </summary>
        void RepositoriesBidirectionalCacheInitializationLoader<int, SEID>.IUpdateCaches.Update(
            uint orgId,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            FillSeidsCaches(
                mStorageFiles.GetRepositoriesSeidFile(orgId),
                directCache,
                reverseCache);
        }

        static void FillSeidsCaches(
            LockedStorageFile seidFile,
            Dictionary<int, SEID> directCache,
            Dictionary<SEID, int> reverseCache)
        {
            List<SeidRow> seids = SeidReader.ReadAll(seidFile);

            // Both dictionaries are sized before inserting, so adding all the rows does not
            // trigger repeated growth.
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(seids.Count, directCache);
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(seids.Count, reverseCache);

            FillSeidIdCaches.AddSeids(seids, directCache, reverseCache);
        }

        readonly StorageFiles mStorageFiles;
    }
}
