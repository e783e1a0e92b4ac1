/*
 * Hands out the per-repository blob index caches kept in the shared caches container. Build
 * captures the storage files and the server mode in a factory delegate. GetRepositoryCache passes
 * that delegate to the container, which can use it to build the cache for an org and repository,
 * and refreshes the cache's content before returning it. GetRepositoryCacheToUpdate only looks the
 * cache up and gives null when there is none, so callers that update the index never build one.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches.Loaders;

namespace DatalayerFs.Caches
{
    /// <summary>
    /// Per-repository map from a blob request (object, segment, type) to the offset of the blob in
    /// the blob data files. The map is built lazily through the caches container.
    /// </summary>
    internal class BlobIndexCache
    {
        /// <summary>
        /// Builds a new cache for an org id and repository id. It is handed to the caches container
        /// as the builder for a repository's blob index cache.
        /// </summary>
        private readonly Func<uint, RepId, ThreadSafeCache<DataRequest, long>> mBuildCache;

        private readonly CachesContainer mCachesContainer;

        private BlobIndexCache(
            Func<uint, RepId, ThreadSafeCache<DataRequest, long>> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        internal static BlobIndexCache Build(
            StorageFiles storageFiles,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            return new BlobIndexCache(
                (orgId, repId) => ThreadSafeCache<DataRequest, long>.BuildWithComparer(
                    GetCacheLoader(orgId, repId, storageFiles, bIsMultiInstanceServer),
                    DataRequestEqualityComparer.Comparer),
                cachesContainer);
        }

        internal ThreadSafeCache<DataRequest, long> GetRepositoryCache(uint orgId, RepId repId)
        {
            ThreadSafeCache<DataRequest, long> repositoryCache =
                mCachesContainer.GetRepositoryCache(
                    orgId, repId,
                    CachesContainer.RepositoryCache.BlobIndex,
                    mBuildCache);

            // Multi-instance servers pick up the blobs other instances wrote.
            repositoryCache.UpdateContentIfNeeded();
            return repositoryCache;
        }

        internal ThreadSafeCache<DataRequest, long> GetRepositoryCacheToUpdate(uint orgId, RepId repId)
        {
            ThreadSafeCache<DataRequest, long> repositoryCache;

            if (mCachesContainer.TryGetRepositoryCache(
                    orgId, repId,
                    CachesContainer.RepositoryCache.BlobIndex,
                    out repositoryCache))
                return repositoryCache;

            // Null tells the caller that this repository has no blob index cache yet, so there is
            // nothing to update.
            return null;
        }

        static ThreadSafeCache<DataRequest, long>.ILoader GetCacheLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            bool bIsMultiInstanceServer)
        {
            // Multi-instance servers get an update loader over the repository's blob index file.
            // Other servers get an initialization loader that reads from the storage files.
            if (bIsMultiInstanceServer)
                return new CacheUpdateLoader<DataRequest, long>(
                    storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                    new BlobIndexUpdateLoader());

            return new RepositoryCacheInitializationLoader<DataRequest, long>(
                orgId, repId, new BlobIndexInitializationLoader(storageFiles));
        }
    }
}
