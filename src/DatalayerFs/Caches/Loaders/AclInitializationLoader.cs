/*
 * Adapts ACL loading to both initialization-loader callback interfaces. The organization-wide
 * variant and the per-repository variant each delegate to AclLoader with the storage files and
 * SEID cache captured at construction, so the dictionary handed in gets filled in place.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Caches.Loaders
{
    internal class AclInitializationLoader
        : RepositoriesCacheInitializationLoader<int, Acl>.IUpdateCache,
          RepositoryCacheInitializationLoader<int, Acl>.IUpdateCache
    {
        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;

        internal AclInitializationLoader(
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        void RepositoriesCacheInitializationLoader<int, Acl>.IUpdateCache.Update(
            uint orgId, Dictionary<int, Acl> cache)
        {
            AclLoader.FillRepositoriesAclCache(orgId, mStorageFiles, mSeidCache, cache);
        }

        /// <summary>
        /// Fills only the given repository's ACLs, while the organization-wide Update above takes
        /// no repository argument.
        /// </summary>
        void RepositoryCacheInitializationLoader<int, Acl>.IUpdateCache.Update(
            uint orgId, RepId repId, Dictionary<int, Acl> cache)
        {
            AclLoader.FillRepositoryAclCache(
                orgId, repId, mStorageFiles, mSeidCache, cache);
        }
    }
}
