/*
 * Builds a repository's child item index cache once, mapping ids to offsets. It loads the whole
 * child item index file through IdOffsetIndexLoader and logs the time taken in milliseconds.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Serialization;
using Codice.LogWrapper;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    public class ChildItemIndexLoader : RepositoryCacheInitializationLoader<int, long>.IUpdateCache
    {
        public ChildItemIndexLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<int, long>.IUpdateCache.Update(
            uint orgId, RepId repId, Dictionary<int, long> cache)
        {
            int startTimestamp = Environment.TickCount;
            IdOffsetIndexLoader.LoadAllIndexes(
                mStorageFiles.GetRepositoryChildItemIndexFile(orgId, repId), cache);
            // TickCount is an int that wraps, but the unchecked subtraction still gives the right
            // elapsed time across a wrap.
            mLog.DebugFormat("Time building childitem index: {0} ms.",
                Environment.TickCount - startTimestamp);
        }

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        private StorageFiles mStorageFiles;
    }
}
