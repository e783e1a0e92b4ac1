/*
 * Loads ACLs into a ThreadSafeCache dictionary on first use and reloads them whenever a shared
 * reset control file reports that a reset is needed. One class serves both the organization-wide
 * cache and a per-repository cache: the factory methods choose by passing RepId.Invalid or a real
 * repository id, and UpdateCache branches on that value. After each reload the local reset time is
 * recorded, so the next reset check compares against it.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Caches.Loaders
{
    internal class AclUpdateLoader : ThreadSafeCache<int, Acl>.ILoader
    {
        private readonly StorageFiles mStorageFiles;
        private readonly SeidCache mSeidCache;
        readonly uint mOrgId;
        readonly RepId mRepId;

        /// <summary>
        /// False until the first successful load, which makes the first UpdateContentIfNeeded call
        /// load without consulting the reset file.
        /// </summary>
        bool mbIsInitialized;
        readonly MultiInstanceResetControlFile mResetControlFile;

        AclUpdateLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            MultiInstanceResetControlFile resetControlFile)
        {
            mOrgId = orgId;
            mRepId = repId;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mResetControlFile = resetControlFile;
        }

        internal static AclUpdateLoader BuildForRepositories(
            uint orgId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            MultiInstanceResetControlFile resetControlFile)
        {
            return new AclUpdateLoader(
                orgId, RepId.Invalid, storageFiles, seidCache, resetControlFile);
        }

        internal static AclUpdateLoader BuildForRepository(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            MultiInstanceResetControlFile resetControlFile)
        {
            return new AclUpdateLoader(
                orgId, repId, storageFiles, seidCache, resetControlFile);
        }

        /// <summary>
        /// Returns true only when it reloaded. The flag and local reset time are set after the
        /// fill, so if AclLoader throws, the next call tries the whole load again.
        /// </summary>
        bool ThreadSafeCache<int, Acl>.ILoader.UpdateContentIfNeeded(
            Dictionary<int, Acl> cache)
        {
            if (mbIsInitialized && !mResetControlFile.IsResetNeeded())
                return false;

            UpdateCache(mOrgId, mRepId, mStorageFiles, mSeidCache, cache);

            mbIsInitialized = true;
            mResetControlFile.UpdateLocalResetTime();

            return true;
        }

        static void UpdateCache(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            Dictionary<int, Acl> aclCache)
        {
            // RepId.Invalid marks the organization-wide loader built by BuildForRepositories.
            if (repId.Equals(RepId.Invalid))
            {
                AclLoader.FillRepositoriesAclCache(
                    orgId, storageFiles, seidCache, aclCache);
                return;
            }

            AclLoader.FillRepositoryAclCache(
                orgId, repId, storageFiles, seidCache, aclCache);
        }
    }
}
