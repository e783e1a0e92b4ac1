/*
 * Builds a repository's revision index cache once, mapping revision ids to offsets. It loads the
 * whole revisions index file through IdOffsetIndexLoader and logs the time taken in milliseconds.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Serialization;
using Codice.LogWrapper;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal class RevisionIndexLoader : RepositoryCacheInitializationLoader<int, long>.IUpdateCache
    {
        internal RevisionIndexLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<int, long>.IUpdateCache.Update(
            uint orgId, RepId repId, Dictionary<int, long> cache)
        {
            int startTimestamp = Environment.TickCount;
            IdOffsetIndexLoader.LoadAllIndexes(
                mStorageFiles.GetRepositoryRevisionsIndexFile(orgId, repId), cache);
            // TickCount is an int that wraps, but the unchecked subtraction still gives the right
            // elapsed time across a wrap.
            mLog.DebugFormat("Time building revision index: {0} ms.",
                Environment.TickCount - startTimestamp);
        }

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        private StorageFiles mStorageFiles;
    }
}
