/*
 * Hands out the per-repository RepositoryTreeCache from the CachesContainer, creating it on first
 * request with the tree limit given at Build. On a multi-instance server each new cache gets a
 * reset control file on the share folder's repository control path tagged "tree"; otherwise it
 * gets null. Unlike the SEID and revision index caches, no refresh is triggered here, so any reset
 * handling is left to RepositoryTreeCache itself.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Caches
{
    internal class TreeCache
    {
        /// <summary>
        /// Factory the container calls to create a missing cache, capturing the tree limit and
        /// server mode from Build.
        /// </summary>
        readonly Func<uint, RepId, RepositoryTreeCache> mBuildCache;
        readonly CachesContainer mCachesContainer;

        TreeCache(
            Func<uint, RepId, RepositoryTreeCache> buildCache,
            CachesContainer cachesContainer)
        {
            mBuildCache = buildCache;
            mCachesContainer = cachesContainer;
        }

        internal static TreeCache Build(
            int maxCacheTrees,
            CachesContainer cachesContainer,
            ShareFolder shareFolder,
            bool bIsMultiInstanceServer)
        {
            if (bIsMultiInstanceServer)
                return new TreeCache(
                    (orgId, repId) => new RepositoryTreeCache(
                        maxCacheTrees,
                        GetControlFile(orgId, repId, shareFolder)),
                    cachesContainer);

            return new TreeCache(
                (orgId, repId) =>
                    new RepositoryTreeCache(maxCacheTrees, null),
                cachesContainer);
        }

        internal RepositoryTreeCache GetRepositoryTreeCache(uint orgId, RepId repId)
        {
            return mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Tree, mBuildCache);
        }

        static MultiInstanceResetControlFile GetControlFile(
            uint orgId,
            RepId repId,
            ShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(shareFolder
                .GetControlPathForRepCache(orgId, repId, "tree"));
        }

        /// <summary>
        /// Never creates the cache: false means none has been built for that repository yet.
        /// </summary>
        internal bool TryGetRepositoryTreeCacheToUpdate(
            uint orgId, RepId repId, out RepositoryTreeCache treeCache)
        {
            return mCachesContainer.TryGetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Tree, out treeCache);
        }
    }
}
