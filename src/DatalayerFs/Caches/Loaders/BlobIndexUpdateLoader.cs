/*
 * Adapts BlobIndexLoader.UpdateCache to CacheUpdateLoader, so the blob index cache can be
 * refreshed from only the part of the file added since the last read.
 */
using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Caches.Loaders
{
    internal class BlobIndexUpdateLoader : CacheUpdateLoader<DataRequest, long>.IUpdateCache
    {
        unsafe void CacheUpdateLoader<DataRequest, long>.IUpdateCache.Update(
            byte* pData,
            long startOffset,
            long length,
            Dictionary<DataRequest, long> cache)
        {
            BlobIndexLoader.UpdateCache(pData, startOffset, length, cache);
        }
    }
}
