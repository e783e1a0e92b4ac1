/*
 * Fills a repository's blob index cache once, mapping each blob request to an offset. It hands the
 * repository's blob index file to BlobIndexLoader and reports the elapsed time to the blob
 * performance counter.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Data;
using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal class BlobIndexInitializationLoader : RepositoryCacheInitializationLoader<DataRequest, long>.IUpdateCache
    {
        internal BlobIndexInitializationLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<DataRequest, long>.IUpdateCache.Update(
            uint orgId, RepId repId, Dictionary<DataRequest, long> cache)
        {
            // This tick count is passed to the counter as the start of the timed build.
            int startTimestamp = Environment.TickCount;

            BlobIndexLoader.FillIndexCache(
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                cache);

            Codice.CM.Server.PerfCounters.BlobPerformance.Counter.LogIndexBuildingTime(startTimestamp);
        }

        private StorageFiles mStorageFiles;
    }
}
