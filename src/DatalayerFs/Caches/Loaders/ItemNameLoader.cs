/*
 * Fills both directions of a repository's item name cache in one pass: name to offset and offset
 * to name. NameReader returns all names and offsets at once, with Names[i] paired with Offsets[i],
 * and the time spent is logged.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Caches.Loaders
{
    public class ItemNameLoader : RepositoryBidirectionalCacheInitializationLoader<string, uint>.IUpdateCaches
    {
        public ItemNameLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryBidirectionalCacheInitializationLoader<string, uint>.IUpdateCaches.Update(
            uint orgId, RepId repId,
            Dictionary<string, uint> directCache, Dictionary<uint, string> reverseCache)
        {
            int startTimestamp = Environment.TickCount;
            NamesData data = NameReader.Read(
                mStorageFiles.GetRepositoryItemNameFile(orgId, repId));

            // Both dictionaries get the same reserve, since each pair adds at most one key to
            // each.
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(data.Offsets.Count, directCache);
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(data.Offsets.Count, reverseCache);

            for (int i = 0; i < data.Offsets.Count; i++)
            {
                uint offset = (uint)data.Offsets[i];
                string name = data.Names[i];
                // If a name occurs at two offsets, the name maps to the later offset, while both
                // offsets still map back to the name.
                directCache[name] = offset;
                reverseCache[offset] = name;
            }
            mLog.DebugFormat("Time indexing item names: {0} ms.",
                Environment.TickCount - startTimestamp);
        }

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        private StorageFiles mStorageFiles;
    }
}
