/*
 * Reads 12-byte id/offset rows from a memory-mapped index file into an int-to-long cache.
 * LoadAllIndexes reads a whole file past its 10-byte header for the initialization loaders. The
 * IUpdateCache implementation lets CacheUpdateLoader pass in only a newly added range.
 */
using System.Collections.Generic;

using Codice.Utils;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    public class IdOffsetIndexLoader : CacheUpdateLoader<int, long>.IUpdateCache
    {
        internal static unsafe void LoadAllIndexes(
            IMemoryMappedStorageFile file, Dictionary<int, long> cache)
        {
            long fileLength;
            byte* pData = file.AcquireReadPointer(out fileLength);
            try
            {
                LoadIndexes(pData, HEADER_SIZE, fileLength, cache);
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        private static unsafe void LoadIndexes(
            byte* pData, long startOffset, long length, Dictionary<int, long> cache)
        {
            // For example, a 46-byte file gives (46-10)/12 = 3 rows, read at offsets 10, 22 and
            // 34.
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace((int)((length - startOffset) / ID_OFFSET_INDEX_ROW_SIZE), cache);

            for (long offset = startOffset; offset < length; offset += ID_OFFSET_INDEX_ROW_SIZE)
            {
                IdOffsetIndexRow index = *((IdOffsetIndexRow*)(pData + offset));
                // A row whose id is -1 is skipped.
                if (index.Id == -1)
                    continue;
                // If an id appears twice, the offset from the later row wins.
                cache[index.Id] = index.Offset;
            }
        }

        unsafe void CacheUpdateLoader<int, long>.IUpdateCache.Update(
            byte* pData, long startOffset, long length, Dictionary<int, long> cache)
        {
            LoadIndexes(pData, startOffset, length, cache);
        }

        private const long HEADER_SIZE = 10;
        private const long ID_OFFSET_INDEX_ROW_SIZE = 12;
    }
}
