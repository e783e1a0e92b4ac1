/*
 * Keeps one organization id together with the storage files, ACL, ACL id, SEID and blob index
 * caches, SEID activator and explicit transactions it was built with.
 */
using DatalayerFs.Caches;
using DatalayerFs.Transactions;

namespace DatalayerFs.Testing
{
    /// <summary>
    /// Holds the storage files, caches and transactions of a Jet datalayer, so that tests can run
    /// operations on them directly.
    /// </summary>
    public class TestOperationsExecutor
    {
        /// <summary>
        /// The internal constructor stores each argument as given, with no null checks, in readonly
        /// fields that never change afterwards.
        /// </summary>
        internal TestOperationsExecutor(
            uint orgId,
            StorageFiles storageFiles,
            AclCache aclCache,
            AclIdCache aclIdCache,
            SeidCache seidCache,
            SeidActivator seidActivator,
            ExplicitTransactions transactions,
            BlobIndexCache blobIndexCache)
        {
            mOrgId = orgId;
            mStorageFiles = storageFiles;
            mAclCache = aclCache;
            mAclIdCache = aclIdCache;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mTransactions = transactions;
            mBlobIndexCache = blobIndexCache;
        }

        readonly uint mOrgId;
        readonly StorageFiles mStorageFiles;
        readonly AclCache mAclCache;
        readonly AclIdCache mAclIdCache;
        readonly SeidCache mSeidCache;
        readonly SeidActivator mSeidActivator;
        readonly ExplicitTransactions mTransactions;
        readonly BlobIndexCache mBlobIndexCache;
    }
}
