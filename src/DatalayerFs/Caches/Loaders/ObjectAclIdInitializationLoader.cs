/*
 * Connects ObjectAclIdLoader to both initialization loaders: the repositories-level one fills the
 * cache from the organization's files, and the repository one fills it from that repository's
 * files.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.Caches.Loaders
{
    internal class ObjectAclIdInitializationLoader :
        RepositoriesCacheInitializationLoader<int, int>.IUpdateCache,
        RepositoryCacheInitializationLoader<int, int>.IUpdateCache
    {
        internal ObjectAclIdInitializationLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoryCacheInitializationLoader<int, int>.IUpdateCache.Update(
            uint orgId, RepId repId, Dictionary<int, int> cache)
        {
            ObjectAclIdLoader.FillRepositoryCache(orgId, repId, mStorageFiles, cache);
        }

        void RepositoriesCacheInitializationLoader<int, int>.IUpdateCache.Update(
            uint orgId, Dictionary<int, int> cache)
        {
            ObjectAclIdLoader.FillRepositoriesCache(orgId, mStorageFiles, cache);
        }

        private StorageFiles mStorageFiles;
    }
}
