/*
 * Caches ACL objects by integer id, per organization (the repositories cache) and per repository,
 * with CachesContainer holding the caches and creating them on first use through one of two
 * factory delegates that Build chooses. In single-instance mode a cache is filled by
 * initialization loaders and has no control file. In multi-instance mode each cache is paired with
 * a reset control file under the share folder, and its update loader is built over that same file.
 * Every read or update first fetches the cache and calls UpdateContentIfNeeded. Updates and clears
 * call NotifyReset on the control file when one exists.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Caches
{
    internal class AclCache
    {
        internal static AclCache Build(
            StorageFiles storageFiles,
            SeidCache seidCache,
            ShareFolder shareFolder,
            CachesContainer cachesContainer,
            bool bIsMultiInstanceServer)
        {
            // Single-instance branch: one AclInitializationLoader serves every cache built here,
            // and both the control file and the share folder stay null, which makes the later
            // NotifyReset checks skip.
            if (!bIsMultiInstanceServer)
            {
                Loaders.AclInitializationLoader standardLoader =
                    new Loaders.AclInitializationLoader(storageFiles, seidCache);

                return new AclCache(
                    buildRepositoryCache: (orgId, repId) =>
                    {
                        return new Cache(
                            ThreadSafeCache<int, Acl>.Build(
                                new Loaders.RepositoryCacheInitializationLoader<int, Acl>(
                                    orgId, repId, standardLoader)),
                            null);
                    },
                    buildRepositoriesCache: (orgId) => {
                        return new Cache(
                            ThreadSafeCache<int, Acl>.Build(
                                new Loaders.RepositoriesCacheInitializationLoader<int, Acl>(
                                    orgId, standardLoader)),
                            null);
                    },
                    shareFolder: null,
                    cachesContainer: cachesContainer);
            }

            // Multi-instance branch: each factory call creates its own control file and passes it
            // to both the AclUpdateLoader and the Cache, so the loader and the notifier work on
            // the same file.
            return new AclCache(
                buildRepositoryCache: (orgId, repId) =>
                {
                    MultiInstanceResetControlFile controlFile =
                        BuildMultiInstanceControlFileForRep(orgId, repId, shareFolder);

                    ThreadSafeCache<int, Acl> content = ThreadSafeCache<int, Acl>.Build(
                        Loaders.AclUpdateLoader.BuildForRepository(orgId, repId,
                            storageFiles, seidCache, controlFile));

                    return new Cache(content, controlFile);
                },
                buildRepositoriesCache: (orgId) => {
                    MultiInstanceResetControlFile controlFile =
                        BuildMultiInstanceControlFileForOrg(orgId, shareFolder);

                    ThreadSafeCache<int, Acl> content = ThreadSafeCache<int, Acl>.Build(
                        Loaders.AclUpdateLoader.BuildForRepositories(orgId,
                            storageFiles, seidCache, controlFile));

                    return new Cache(content, controlFile);
                },
                shareFolder: shareFolder,
                cachesContainer: cachesContainer);
        }

        /// <summary>
        /// Returns null when the id is not in the organization cache after its refresh; it never
        /// falls back to any repository cache.
        /// </summary>
        internal Acl GetRepositoriesAcl(uint orgId, int aclId)
        {
            Cache cache = GetRepositoriesCache(orgId);

            if (cache.ThreadSafeCache.TryGet(aclId, out Acl acl))
                return acl;

            return null;
        }

        internal Acl GetRepositoryAcl(uint orgId, RepId repId, int aclId)
        {
            Cache cache = GetRepositoryCache(orgId, repId);

            if (cache.ThreadSafeCache.TryGet(aclId, out Acl acl))
                return acl;

            return null;
        }

        internal void UpdateRepositoriesAcl(uint orgId, Acl acl)
        {
            Cache cache = GetRepositoriesCache(orgId);

            // The ACL is stored under its AclId cast to int, the same key type the Get methods
            // look up with.
            cache.ThreadSafeCache.Set((int)acl.AclId, acl);

            // ControlFile is null only for caches built in single-instance mode.
            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        internal void UpdateRepositoryAcl(uint orgId, RepId repId, Acl acl)
        {
            Cache cache = GetRepositoryCache(orgId, repId);

            cache.ThreadSafeCache.Set((int)acl.AclId, acl);

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();
        }

        internal void ClearRepositoriesCache(uint orgId)
        {
            // When this instance holds no cache for the organization, no local entry is dropped.
            // In multi-instance mode a control file is still built from the share folder and
            // reset, so the reset is signalled even if this instance never loaded the cache.
            if (!mCachesContainer.TryGetOrganizationCache(
                    orgId, CachesContainer.OrganizationCache.Acl, out Cache cache))
            {
                if (mShareFolder != null)
                    BuildMultiInstanceControlFileForOrg(orgId, mShareFolder).NotifyReset();

                return;
            }

            // The reset is signalled first, then the local cache is removed. The next
            // GetRepositoriesCache call rebuilds it through mBuildRepositoriesCache.
            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Acl);
        }

        internal void ClearRepositoryCache(uint orgId, RepId repId)
        {
            // Same flow as ClearRepositoriesCache, scoped to one repository and using the
            // repository control path.
            if (!mCachesContainer.TryGetRepositoryCache(
                    orgId, repId, CachesContainer.RepositoryCache.Acl, out Cache cache))
            {
                if (mShareFolder != null)
                    BuildMultiInstanceControlFileForRep(orgId, repId, mShareFolder).NotifyReset();

                return;
            }

            if (cache.ControlFile != null)
                cache.ControlFile.NotifyReset();

            mCachesContainer.ClearRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Acl);
        }

        /// <summary>
        /// Drops every repository ACL cache of the organization and its organization cache without
        /// touching any control file, so no reset is signalled.
        /// </summary>
        internal void ClearAllForTesting(uint orgId)
        {
            mCachesContainer.ClearAllRepositoryCachesForOrganization(
                orgId, CachesContainer.RepositoryCache.Acl);

            mCachesContainer.ClearOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Acl);
        }

        AclCache(
            Func<uint, RepId, Cache> buildRepositoryCache,
            Func<uint, Cache> buildRepositoriesCache,
            ShareFolder shareFolder,
            CachesContainer cachesContainer)
        {
            mBuildRepositoryCache = buildRepositoryCache;
            mBuildRepositoriesCache = buildRepositoriesCache;

            mShareFolder = shareFolder;
            mCachesContainer = cachesContainer;
        }

        /// <summary>
        /// The container creates the cache through mBuildRepositoryCache on first request.
        /// UpdateContentIfNeeded runs on every call, so Get and Update always work on refreshed
        /// content.
        /// </summary>
        Cache GetRepositoryCache(uint orgId, RepId repId)
        {
            Cache cache = mCachesContainer.GetRepositoryCache(
                orgId, repId, CachesContainer.RepositoryCache.Acl, mBuildRepositoryCache);

            cache.ThreadSafeCache.UpdateContentIfNeeded();
            return cache;
        }

        Cache GetRepositoriesCache(uint orgId)
        {
            Cache cache = mCachesContainer.GetOrganizationCache(
                orgId, CachesContainer.OrganizationCache.Acl, mBuildRepositoriesCache);

            cache.ThreadSafeCache.UpdateContentIfNeeded();
            return cache;
        }

        /// <summary>
        /// Build's delegates and the Clear methods both use these helpers with CACHE_NAME, so they
        /// resolve the same control path for a given organization or repository.
        /// </summary>
        static MultiInstanceResetControlFile BuildMultiInstanceControlFileForOrg(
            uint orgId, ShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(
                shareFolder.GetControlPathForCache(orgId, CACHE_NAME));
        }

        static MultiInstanceResetControlFile BuildMultiInstanceControlFileForRep(
            uint orgId, RepId repId, ShareFolder shareFolder)
        {
            return new MultiInstanceResetControlFile(shareFolder.GetControlPathForRepCache(
                orgId, repId, CACHE_NAME));
        }

        /// <summary>
        /// Pairs the cached ACLs with the control file used to signal their reset; ControlFile is
        /// null in single-instance mode.
        /// </summary>
        class Cache
        {
            internal readonly ThreadSafeCache<int, Acl> ThreadSafeCache;
            internal readonly MultiInstanceResetControlFile ControlFile;

            internal Cache(
                ThreadSafeCache<int, Acl> cache,
                MultiInstanceResetControlFile controlFile)
            {
                ThreadSafeCache = cache;
                ControlFile = controlFile;
            }
        }

        const string CACHE_NAME = "acl";

        /// <summary>
        /// Set once in the constructor from Build's chosen branch and passed to the container,
        /// which calls them only when a cache is missing.
        /// </summary>
        readonly Func<uint, RepId, Cache> mBuildRepositoryCache;
        readonly Func<uint, Cache> mBuildRepositoriesCache;
        readonly ShareFolder mShareFolder;
        readonly CachesContainer mCachesContainer;
    }
}
