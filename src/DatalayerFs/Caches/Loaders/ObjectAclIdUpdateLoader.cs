/*
 * Keeps an object-to-ACL-id cache loaded and reloads it whole whenever the multi-instance reset
 * control file reports that a reset is needed. The factory used sets the scope:
 * BuildForRepositories stores RepId.Invalid, which UpdateCache reads as the repositories level,
 * while BuildForRepository covers one repository.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Caches.Loaders
{
    internal class ObjectAclIdUpdateLoader : ThreadSafeCache<int, int>.ILoader
    {
        internal static ObjectAclIdUpdateLoader BuildForRepositories(
            uint orgId, StorageFiles storageFiles, MultiInstanceResetControlFile resetControlFile)
        {
            return new ObjectAclIdUpdateLoader(orgId, RepId.Invalid, storageFiles, resetControlFile);
        }

        internal static ObjectAclIdUpdateLoader BuildForRepository(
            uint orgId, RepId repId, StorageFiles storageFiles, MultiInstanceResetControlFile resetControlFile)
        {
            return new ObjectAclIdUpdateLoader(orgId, repId, storageFiles, resetControlFile);
        }

        bool ThreadSafeCache<int, int>.ILoader.UpdateContentIfNeeded(Dictionary<int, int> cache)
        {
            // The first call always loads, whatever the control file says; after that, a reload
            // happens only when a reset is needed.
            if (mbIsInitialized && !mResetControlFile.IsResetNeeded())
                return false;

            // The cache is replaced whole, so rows missing from the files drop out.
            Dictionary<int, int> freshCache = new Dictionary<int, int>();
            // Filling a separate dictionary first means a load that throws leaves the caller's
            // cache as it was.
            UpdateCache(mOrgId, mRepId, mStorageFiles, freshCache);
            cache.Clear();
            foreach (KeyValuePair<int, int> entry in freshCache)
                cache[entry.Key] = entry.Value;
            mbIsInitialized = true;
            // Reached only after the cache holds the new contents, so a load that throws does not
            // get here.
            mResetControlFile.UpdateLocalResetTime();
            return true;
        }

        private ObjectAclIdUpdateLoader(
            uint orgId, RepId repId, StorageFiles storageFiles, MultiInstanceResetControlFile resetControlFile)
        {
            mOrgId = orgId;
            mRepId = repId;
            mStorageFiles = storageFiles;
            mResetControlFile = resetControlFile;
        }

        private static void UpdateCache(
            uint orgId, RepId repId, StorageFiles storageFiles, Dictionary<int, int> aclCache)
        {
            // RepId.Invalid is the value BuildForRepositories stores to select the
            // repositories-level files.
            if (repId.Equals(RepId.Invalid))
            {
                ObjectAclIdLoader.FillRepositoriesCache(orgId, storageFiles, aclCache);
                return;
            }
            ObjectAclIdLoader.FillRepositoryCache(orgId, repId, storageFiles, aclCache);
        }

        private readonly StorageFiles mStorageFiles;
        private readonly uint mOrgId;
        private readonly RepId mRepId;

        private bool mbIsInitialized;
        private readonly MultiInstanceResetControlFile mResetControlFile;
    }
}
