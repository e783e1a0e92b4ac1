/*
 * Builds a storage layer for a file-based backend and hands out the store and query objects that
 * read and write it. Build parses or takes a configuration, creates the storage files, constructs
 * the instance and then calls Initialize, so every object returned afterwards shares one set of
 * storage files, sequences, explicit transactions, seid structures and, when caching is on, index
 * and tree caches. When caching is off, each getter builds its own short-lived caches in a fresh
 * container. When a cloud provider is configured, blob storage goes through a local write cache
 * that a background task uploads, and through an optional local read cache with its own LRU
 * tracking. CloseAllFiles stops the background work, closes the files and disposes the cloud
 * clients, throttles and HTTP clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

using Azure.Storage.Blobs;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Amazon.S3;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Replication;
using Codice.CM.Server;
using Codice.CM.PlasticCacheServer;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using DatalayerFs.Backup.Scheduler;
using DatalayerFs.Caches;
using DatalayerFs.Cloud;
using DatalayerFs.Cloud.Azure;
using static DatalayerFs.Cloud.CloudBlobQuery;
using DatalayerFs.Cloud.Google;
using DatalayerFs.Cloud.S3;
using DatalayerFs.DataQueries.Replication;
using DatalayerFs.ReposDeletion;
using DatalayerFs.Transactions;
using DatalayerFs.Serializers.Cleaning;
using DatalayerFs.Testing;
using DatalayerFs.WritingActivity;
using ChangesetTreeReplicator = DatalayerFs.DataQueries.Replication.ChangesetTreeReplicator;

namespace DatalayerFs
{
    ///<summary>Datalayer implementation using the filesystem as data source.</summary>
    public class FsDatalayer
    {
        /// <summary>
        /// Reads the configuration file at fsConfPath and passes the default storage directory path
        /// to the parser along with it, then builds from the parsed result.
        /// </summary>
        public static FsDatalayer BuildFromFsConf(string fsConfPath)
        {
            FsConf config = FsConfParser.ParseFile(
                fsConfPath, DefaultJetStorageDirectoryPath.Get());

            return Build(config);
        }

        /// <summary>
        /// Builds a ready-to-use instance in a fixed order: share folder, storage file paths,
        /// optional organizations, storage files, the instance itself, then Initialize.
        /// Organizations stays null unless UseOrganizations is set, and that null is what the
        /// instance later holds as its organization-id source.
        /// </summary>
        public static FsDatalayer Build(FsConf config)
        {
            FsConfParser.LogConfiguration(config);

            // The share folder is registered process-wide through ShareFolder.Set, and
            // EraseCloudOrganization reads it back with ShareFolder.Get. The same object is also
            // passed directly to the storage files and the instance.
            ShareFolder shareFolder = ShareFolder.BuildFromJetPath(
                config.BasePath, config.Prefix, config.Suffix);

            ShareFolder.Set(shareFolder);

            StorageFilePaths storageFilesPaths = new StorageFilePaths(
                config.BasePath, config.BlobsPath, config.Prefix, config.Suffix);

            Organizations organizations = null;
            if (config.UseOrganizations)
            {
                organizations = Organizations.Get();
            }

            // The file mode comes from GetMemoryMappedStorageFileMode. In that method,
            // multi-instance servers take precedence over the high-performance flag.
            StorageFiles storageFiles = new StorageFiles(
                storageFilesPaths,
                config.BlobDataFileMaxSize,
                GetMemoryMappedStorageFileMode(config),
                shareFolder,
                organizations);

            CachesContainer cachesContainers = new CachesContainer();

            FsDatalayer datalayer = new FsDatalayer(
                config,
                storageFiles,
                config.MaxCachedTrees,
                shareFolder,
                organizations,
                cachesContainers,
                config.EnableCaches);

            // The fake blobs are enabled after construction but before Initialize, so they are in
            // place before the schedulers and writing-activity registration start.
            if (config.Is50KusersTest)
            {
                mLog.DebugFormat("Enabled the fake blobs for the 50k users test.");
                FakeBlobsFor50KUsersTest.Enable();
            }

            datalayer.Initialize();
            return datalayer;
        }

        /// <summary>
        /// Removes everything stored for one organization. Both asserts must pass first: deletion
        /// must be enabled in the server configuration, and a cloud delete client must exist, which
        /// happens only when a cloud provider was configured. Files are closed and caches cleared
        /// before any data is deleted, so no open file or cached entry for that organization
        /// survives its removal. Cloud blobs are removed next, then the organization's directory
        /// under the base path, the read cache, the write cache and the cloud config folder. On
        /// multi-instance servers the share folder copy is removed as well.
        /// </summary>
        public void EraseCloudOrganization(string organizationName)
        {
            CmAssert.AssertTrue(ServerConf.Get().EnableDeleteOrganizationData(), "The organization data deletion is disabled.");
            CmAssert.AssertIsNotNull(mDeleteFromCloud, "Only cloud organizations can be removed");

            Organizations orgs = Codice.CM.Server.Organizations.GetIfConfigured();
            if (orgs == null)
                throw new Exception("Organizations are not configured");

            // Resolves the organization name to its numeric id. Every step below then works by
            // that id.
            uint orgId = Organizations.GetOrganizationIdFromName(orgs, organizationName);

            mStorageFiles.CloseAllOrganizationFiles(orgId);
            mCachesContainer.ClearAllOrganizationCaches(orgId);
            mDeleteFromCloud.Organization(orgId);
            DeleteOrganizationDirectory.Delete(orgId, mStorageFiles.Paths.GetBaseDirectory());
            DeleteOrganizationDirectory.Delete(orgId, mFsConf.CloudBlobReadCachePath);
            DeleteOrganizationDirectory.Delete(orgId, mFsConf.CloudBlobWriteCachePath);
            DeleteOrganizationDirectory.Delete(orgId, Codice.CM.Server.Cloud.CloudConfigFolder.GetCloudConfigFolder());
            if (ServerConf.Get().IsMultiInstanceServer())
                DeleteOrganizationDirectory.Delete(orgId, ShareFolder.Get().GetRootShareFolder());
        }

        /// <summary>
        /// Copies an existing directory tree into the base-directory folder of organization orgId.
        /// It fails if organizations are not configured, if the source is missing, or if the
        /// destination already exists, so existing metadata is never merged or overwritten.
        /// </summary>
        public void AddOrganizationMetadata(uint orgId, string sourcePath)
        {
            Organizations orgs = Codice.CM.Server.Organizations.GetIfConfigured();
            if (orgs == null)
                throw new Exception("Organizations are not configured");

            if (!Directory.Exists(sourcePath))
                throw new Exception(string.Format("Source directory '{0}' does not exist", sourcePath));

            string dest = Path.Combine(
                mStorageFiles.Paths.GetBaseDirectory(),
                Codice.CM.Server.Cloud.OrganizationFolder.Get(orgId));

            if (Directory.Exists(dest))
                throw new Exception(string.Format("Destination directory {0} already exists", dest));

            // If creating or copying fails, the partly filled destination is removed recursively
            // and the original exception is rethrown. A failed call therefore does not leave a
            // folder that would make the next attempt fail the "already exists" check.
            try
            {
                Directory.CreateDirectory(dest);
                CopyDirectoryRecurse.Copy(sourcePath, dest);
            }
            catch
            {
                Directory.Delete(dest, true);
                throw;
            }
        }

        /// <summary>
        /// Closes every open storage file before the cleaner runs, so the cleaner does not work on
        /// files this instance still holds open.
        /// </summary>
        public void Clean()
        {
            mStorageFiles.CloseAllFiles();
            FsCleaner.CleanDatalayerFs(0, mStorageFiles);
        }

        /// <summary>
        /// Rebuilds the caches after emptying the shared container. The seid, ACL, ACL-id and
        /// item-name caches and the seid activator are always recreated. The index and tree caches
        /// are recreated only if they already exist, so an instance built with caches disabled
        /// keeps them null and its getters go on building temporary ones. Objects handed out
        /// earlier keep references to the previous instances; only later getter calls see the new
        /// ones.
        /// </summary>
        public void ResetCaches()
        {
            mCachesContainer.Reset();

            mSeidCache = SeidCache.Build(mStorageFiles, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mSeidActivator = new SeidActivator(
                mStorageFiles, mSeidCache, mShareFolder, mGetOrganizationId, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mAclCache = AclCache.Build(
                mStorageFiles, mSeidCache, mShareFolder, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mAclIdCache = AclIdCache.Build(
                mStorageFiles, mShareFolder, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mItemNameCache = ItemNameCache.Build(
                mStorageFiles, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());

            if (mChildItemIndexCache != null)
            {
                mChildItemIndexCache = ChildItemIndexCache.Build(
                    mStorageFiles, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());
            }

            if (mRevisionIndexCache != null)
            {
                mRevisionIndexCache = RevisionIndexCache.Build(
                    mStorageFiles, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());
            }

            if (mBlobIndexCache != null)
            {
                mBlobIndexCache = BlobIndexCache.Build(
                    mStorageFiles, mCachesContainer, ServerConf.Get().IsMultiInstanceServer());
            }

            if (mTreeCache != null)
            {
                mTreeCache = TreeCache.Build(
                    mMaxCachedTrees, mCachesContainer, mShareFolder, ServerConf.Get().IsMultiInstanceServer());
            }

            // The transaction component holds its own references to these three caches. Without
            // this call it would keep working with the instances that were just replaced.
            mTransactionOperations.ResetCaches(mAclIdCache, mAclCache, mRevisionIndexCache);
        }

        /// <summary>
        /// Returns true when the new configuration would point at different storage. Only the base
        /// path, prefix and suffix are compared; a change in any other setting, such as the blobs
        /// path or cloud options, returns false.
        /// </summary>
        public bool WillConnectionChange(FsConf fsConf)
        {
            return
                mFsConf.BasePath != fsConf.BasePath ||
                mFsConf.Prefix != fsConf.Prefix ||
                mFsConf.Suffix != fsConf.Suffix;
        }

        /// <summary>
        /// Runs once from Build, after the constructor. Writing-activity registration starts here,
        /// so mRegisterWritingActivity is null until Build returns, and the stores that receive it
        /// must be obtained only from a built instance. The schedulers start last, after the base
        /// directory exists and the blob data size has been validated.
        /// </summary>
        void Initialize()
        {
            EnsureDbDirectoryExists();

            mStorageFiles.ValidateBlobDataSize();

            // Registers the transaction operations with the global transaction manager, so
            // transactions run through it reach this instance's storage files and caches.
            TransactionManager.Get().RegisterTransactionComponent(mTransactionOperations);

            StartRegisterWritingActivity();

            StartDeleteRepoScheduler();

            StartBackupScheduler();
        }

        public void PreloadRecentlyUsedChangesets()
        {
            mLog.Debug("PreloadRecentlyUsedChangesets - Pending implementation");
        }

        public void SaveRecentlyUsedChangesets()
        {
            mLog.Debug("SaveRecentlyUsedChangesets - Pending implementation");
        }

        /// <summary>
        /// A null comment is treated as empty. The method only logs the length and enforces no
        /// limit.
        /// </summary>
        public void CheckCommentLimit(string comment)
        {
            comment = comment ?? string.Empty;
            mLog.DebugFormat("Inserting a comment {0} characters long.", comment.Length);
        }

        /// <summary>
        /// Builds a data store over the shared state. With caches enabled it receives the shared
        /// index and tree caches. With caches disabled, each call builds all four caches inside a
        /// new container owned by this call only, so nothing is shared between calls and the shared
        /// fields, which are null in that mode, are never passed on.
        /// </summary>
        public IDataStore GetDataStore()
        {
            ChildItemIndexCache childItemCache = mChildItemIndexCache;
            RevisionIndexCache revisionCache = mRevisionIndexCache;
            BlobIndexCache blobCache = mBlobIndexCache;
            TreeCache treeCache = mTreeCache;

            if (!mFsConf.EnableCaches)
            {
                CachesContainer tempCaches = new CachesContainer();

                childItemCache = ChildItemIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                revisionCache = RevisionIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                blobCache = BlobIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                treeCache = TreeCache.Build(mMaxCachedTrees, tempCaches, mShareFolder, ServerConf.Get().IsMultiInstanceServer());
            }

            // Chooses how changeset blobs are deleted. With a cloud delete client, deletion goes
            // through the write cache path, the cloud client and the read proxy. Otherwise blobs
            // are deleted from the local storage files using the blob index cache chosen above.
            IDeleteChangesetFileBlobs deleteChangesetFileBlobs;
            if (mDeleteFromCloud != null)
                deleteChangesetFileBlobs = new CloudDeleteChangesetFileBlobs(mFsConf.CloudBlobWriteCachePath, mDeleteFromCloud, mProxy);
            else
                deleteChangesetFileBlobs = new DeleteChangesetFileBlobs(mStorageFiles, blobCache);

            return new DataStore(
               mSequences,
               mStorageFiles,
               mTransactions,
               mSeidCache,
               mSeidActivator,
               mAclIdCache,
               mItemNameCache,
               childItemCache,
               revisionCache,
               blobCache,
               treeCache,
               mSeidCreationLock,
               deleteChangesetFileBlobs,
               mGetOrganizationId,
               mRegisterWritingActivity);
        }

        /// <summary>
        /// Same cache selection as GetDataStore, minus the tree cache, which the block store does
        /// not take.
        /// </summary>
        public IBlockDataStore GetBlockStore()
        {
            ChildItemIndexCache childItemCache = mChildItemIndexCache;
            RevisionIndexCache revisionCache = mRevisionIndexCache;
            BlobIndexCache blobCache = mBlobIndexCache;

            if (!mFsConf.EnableCaches)
            {
                CachesContainer tempCaches = new CachesContainer();

                childItemCache = ChildItemIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                revisionCache = RevisionIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                blobCache = BlobIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
            }

            return new BlockDataStore(
                mSequences,
                mStorageFiles,
                mTransactions,
                mSeidCache,
                mSeidActivator,
                mAclIdCache,
                mItemNameCache,
                childItemCache,
                revisionCache,
                blobCache,
                mSeidCreationLock,
                mGetOrganizationId,
                mRegisterWritingActivity);
        }

        /// <summary>
        /// A non-empty write cache path switches blob storage to the cloud. Writes go to the local
        /// write cache, which the upload task pushes to the provider, and existence, delete and
        /// prefix calculation use the provider objects built in the constructor. The blob index
        /// cache is not used on that path.
        /// </summary>
        public IBlobStore GetBlobStore()
        {
            if (!string.IsNullOrEmpty(mFsConf.CloudBlobWriteCachePath))
            {
                return new CloudBlobStore(
                    mFsConf.ServerId,
                    mFsConf.CloudBlobWriteCachePath,
                    FlexibleBufferPool.Shared,
                    mUploadWriteCacheToCloud,
                    mExistOnCloud,
                    mDeleteFromCloud,
                    mGetOrganizationId,
                    mCalculateOrgIdRepIdPrefix,
                    mProxy);
            }

            // With caches disabled, a blob index cache is built in a new, unshared container for
            // this store only.
            BlobIndexCache blobCache = mFsConf.EnableCaches ?
                mBlobIndexCache :
                BlobIndexCache.Build(mStorageFiles, new CachesContainer(), ServerConf.Get().IsMultiInstanceServer());

            return new BlobStore(
                mStorageFiles,
                blobCache,
                mGetOrganizationId);
        }

        /// <summary>
        /// ACL, ACL-id and seid caches are always the shared instances, whether caching is enabled
        /// or not; only the index and tree caches follow EnableCaches.
        /// </summary>
        public IAclStore GetAclStore()
        {
            return new AclStore(
                mSequences,
                mStorageFiles,
                mTransactions,
                mSeidCache,
                mSeidActivator,
                mAclCache,
                mAclIdCache,
                mSeidCreationLock,
                mGetOrganizationId);
        }

        /// <summary>
        /// The tree cache follows EnableCaches: the shared instance when enabled, otherwise a new
        /// one in its own container.
        /// </summary>
        public IOwnerStore GetOwnerStore()
        {
            TreeCache treeCache = mFsConf.EnableCaches ?
                mTreeCache :
                TreeCache.Build(mMaxCachedTrees, new CachesContainer(), mShareFolder, ServerConf.Get().IsMultiInstanceServer());

            return new OwnerStore(
                mSequences,
                mStorageFiles,
                mSeidCache,
                mSeidActivator,
                treeCache,
                mSeidCreationLock,
                mGetOrganizationId);
        }

        public ISeidStore GetSeidStore()
        {
            return new SeidStore(
                mSequences,
                mStorageFiles,
                mSeidCache,
                mSeidActivator,
                mSeidCreationLock,
                mGetOrganizationId);
        }
    
        public ISecuredPathStore GetSecuredPathStore()
        {
            return new SecuredPathStore(
                mSequences,
                mStorageFiles,
                mSeidCache,
                mSeidActivator,
                mAclIdCache,
                mSeidCreationLock,
                mGetOrganizationId);
        }

        /// <summary>
        /// Same per-call cache selection as GetDataStore. The query and any store built from the
        /// same instance share the explicit transactions object.
        /// </summary>
        public IDataQuery GetDataQuery()
        {
            ChildItemIndexCache childItemCache = mChildItemIndexCache;
            RevisionIndexCache revisionCache = mRevisionIndexCache;
            BlobIndexCache blobCache = mBlobIndexCache;
            TreeCache treeCache = mTreeCache;

            if (!mFsConf.EnableCaches)
            {
                CachesContainer tempCaches = new CachesContainer();

                childItemCache = ChildItemIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                revisionCache = RevisionIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                blobCache = BlobIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                treeCache = TreeCache.Build(mMaxCachedTrees, tempCaches, mShareFolder, ServerConf.Get().IsMultiInstanceServer());
            }

            return new DataQuery(
                mSequences,
                mStorageFiles,
                mSeidActivator,
                mSeidCache,
                mItemNameCache,
                mAclIdCache,
                childItemCache,
                revisionCache,
                blobCache,
                treeCache,
                mTransactions,
                mGetOrganizationId);
        }

        /// <summary>
        /// With a write cache path set, queries go through the read proxy and the cloud exist and
        /// download clients. The child-item cache falls back to a new one in an unshared container
        /// when the shared one is null, which happens whenever caches were disabled at
        /// construction.
        /// </summary>
        public IBlobQuery GetBlobQuery()
        {
            if (!string.IsNullOrEmpty(mFsConf.CloudBlobWriteCachePath))
            {
                return new CloudBlobQuery(
                    mProxy,
                    mExistOnCloud,
                    mDownloadFromCloud,
                    mGetOrganizationId,
                    mChildItemIndexCache ?? ChildItemIndexCache.Build(mStorageFiles, new CachesContainer(), ServerConf.Get().IsMultiInstanceServer()),
                    mFsConf.CloudBlobWriteCachePath);
            }

            ChildItemIndexCache childItemCache = mChildItemIndexCache;
            BlobIndexCache blobCache = mBlobIndexCache;

            if (!mFsConf.EnableCaches)
            {
                CachesContainer tempCaches = new CachesContainer();

                childItemCache = ChildItemIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                blobCache = BlobIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
            }

            return new BlobQuery(
                mStorageFiles,
                blobCache,
                childItemCache,
                mGetOrganizationId);
        }

        public IAclQuery GetAclQuery()
        {
            return new AclQuery(mSequences, mStorageFiles, mAclCache, mAclIdCache, mGetOrganizationId);
        }

        public IOwnerQuery GetOwnerQuery()
        {
            return new OwnerQuery(mStorageFiles, mSeidCache, mGetOrganizationId);
        }

        public ISeidQuery GetSeidQuery()
        {
            return new SeidQuery(mStorageFiles, mSeidCache, mGetOrganizationId);
        }

        /// <summary>
        /// Only the blob index cache is involved here, shared or freshly built according to
        /// EnableCaches.
        /// </summary>
        public IReplicatorQuery GetReplicatorQuery()
        {
            BlobIndexCache blobCache = mFsConf.EnableCaches ?
                mBlobIndexCache :
                BlobIndexCache.Build(mStorageFiles, new CachesContainer(), ServerConf.Get().IsMultiInstanceServer());

            return new ReplicatorQuery(
                mStorageFiles, mSeidCache, blobCache, mGetOrganizationId);
        }

        /// <summary>
        /// Builds the revision and blob index caches per call when caching is off, otherwise passes
        /// the shared ones.
        /// </summary>
        public IClonerQuery GetClonerQuery()
        {
            RevisionIndexCache revisionCache = mRevisionIndexCache;
            BlobIndexCache blobCache = mBlobIndexCache;

            if (!mFsConf.EnableCaches)
            {
                CachesContainer tempCaches = new CachesContainer();

                revisionCache = RevisionIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                blobCache = BlobIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
            }

            return new ClonerQuery(
                mStorageFiles, mSeidCache, blobCache, revisionCache, mGetOrganizationId);
        }

        /// <summary>
        /// Builds a tree fetcher over the child-item, revision and tree caches, chosen per call in
        /// the same way as GetDataStore.
        /// </summary>
        public IBackendTreesFetcher GetChangesetTreeReplicator()
        {
            ChildItemIndexCache childItemCache = mChildItemIndexCache;
            RevisionIndexCache revisionCache = mRevisionIndexCache;
            TreeCache treeCache = mTreeCache;

            if (!mFsConf.EnableCaches)
            {
                CachesContainer tempCaches = new CachesContainer();

                childItemCache = ChildItemIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                revisionCache = RevisionIndexCache.Build(mStorageFiles, tempCaches, ServerConf.Get().IsMultiInstanceServer());
                treeCache = TreeCache.Build(mMaxCachedTrees, tempCaches, mShareFolder, ServerConf.Get().IsMultiInstanceServer());
            }

            return new ChangesetTreeReplicator(
                mStorageFiles,
                mSeidCache,
                mItemNameCache,
                childItemCache,
                revisionCache,
                treeCache,
                mGetOrganizationId);
        }

        public ISecuredPathQuery GetSecuredPathQuery()
        {
            return new SecuredPathQuery(mStorageFiles, mSeidCache, mGetOrganizationId);
        }

        public IDataIntegrity GetDataIntegrity()
        {
            return new DataIntegrity();
        }

        public IDatabaseInfo GetDatabaseInfo()
        {
            return new DatabaseInfo(mStorageFiles, mGetOrganizationId);
        }

        /// <summary>
        /// Returns the shared activator. ResetCaches replaces it, so callers holding the earlier
        /// instance keep using that one.
        /// </summary>
        public ISeidActivator GetSeidActivator()
        {
            return mSeidActivator;
        }

        public IDataManager GetDataManager()
        {
            return new DataManager();
        }

        public IRepositoryQuery GetRepositoryQuery()
        {
            return new RepositoryQuery(mSequences, mStorageFiles, mSeidCache, mGetOrganizationId);
        }

        /// <summary>
        /// The repository store receives the shared caches container even when caches are disabled,
        /// along with an upgrade manager over the same storage files. It also receives the flag
        /// that decides whether repository deletion is left to the schedule.
        /// </summary>
        public IRepositoryStore GetRepositoryStore()
        {
            UpgradeManager upgrader = new UpgradeManager(
                new DatabaseInfo(mStorageFiles, mGetOrganizationId), mStorageFiles, mShareFolder);

            TreeCache treeCache = mFsConf.EnableCaches ?
                mTreeCache :
                TreeCache.Build(mMaxCachedTrees, new CachesContainer(), mShareFolder, ServerConf.Get().IsMultiInstanceServer());

            return new RepositoryStore(
                mSequences,
                mStorageFiles,
                mSeidCache,
                treeCache,
                mCachesContainer,
                mSeidActivator,
                mSeidCreationLock,
                upgrader,
                mGetOrganizationId,
                mRegisterWritingActivity,
                mFsConf.DeleteReposOnSchedule);
        }

        public IUpgradeManager GetUpgradeManager()
        {
            return new UpgradeManager(new DatabaseInfo(mStorageFiles, mGetOrganizationId), mStorageFiles, mShareFolder);
        }

        /// <summary>
        /// Replaces the sequencer used by stores created after this call. Stores already handed out
        /// keep the reference they were built with.
        /// </summary>
        public void ResetSequencerForTesting()
        {
            mSequences = BuildSequences(mStorageFiles);
        }

        /// <summary>
        /// Shutdown order matters here. The writing-activity task, the repo deletion scheduler and
        /// the backup scheduler stop before the storage files close, so none of them is still
        /// running when the files close. Cloud uploading is stopped with a one-second wait before
        /// the cloud client it uploads through is disposed. Optional components are disposed only
        /// if they were created, since each is null when its configuration was absent.
        /// </summary>
        public void CloseAllFiles()
        {
            StopRegisterWritingActivity();
            StopDeleteRepoScheduler();
            StopBackupScheduler();

            mStorageFiles.CloseAllFiles();

            if (mAutoCleanCaches != null)
            {
                mAutoCleanCaches.Dispose();
            }

            if (mUploadWriteCacheToCloud != null)
                mUploadWriteCacheToCloud.Stop(TimeSpan.FromSeconds(1));

            if (mDisposableCloudClient != null)
                mDisposableCloudClient.Dispose();

            if (mUpdateDabataseSizeUsage != null)
                mUpdateDabataseSizeUsage.Stop();

            if (mCloudGlobalBlobThrottle != null)
                mCloudGlobalBlobThrottle.Dispose();
            if (mCloudUploadBlobThrottle != null)
                mCloudUploadBlobThrottle.Dispose();
            if (mCloudDownloadBlobThrottle != null)
                mCloudDownloadBlobThrottle.Dispose();
            if (mCloudDeleteBlobThrottle != null)
                mCloudDeleteBlobThrottle.Dispose();
            if (mCloudExistBlobThrottle != null)
                mCloudExistBlobThrottle.Dispose();

            if (mAutoSaveLru != null)
                mAutoSaveLru.Dispose();

            if (mAutoCleanCache != null)
                mAutoCleanCache.Dispose();

            if (mAutoRefreshLru != null)
                mAutoRefreshLru.Dispose();

            // Disposes every HTTP client the constructor created for the Google HTTP API option.
            // The list is empty for all other providers.
            mHttpClients.ForEach(
                (HttpClient client) => { client.Dispose(); });
        }

        public TestOperationsExecutor GetTestOperationsExecutor()
        {
            BlobIndexCache blobCache = mFsConf.EnableCaches ?
                mBlobIndexCache :
                BlobIndexCache.Build(mStorageFiles, new CachesContainer(), ServerConf.Get().IsMultiInstanceServer());

            return new TestOperationsExecutor(
                0,
                mStorageFiles,
                mAclCache,
                mAclIdCache,
                mSeidCache,
                mSeidActivator,
                mTransactions,
                blobCache);
        }

        /// <summary>
        /// Registers an explicit transaction under the organization id taken from the configured
        /// organizations, and under the given repository and timeout.
        /// </summary>
        public void RegisterExplicitTransaction(Guid trId, RepId repId, int timeoutInMs)
        {
            uint orgId = Organizations.GetOrganizationId(Organizations.GetIfConfigured());

            mTransactions.RegisterTransaction(trId, orgId, repId, timeoutInMs);
        }

        /// <summary>
        /// Delegates to the transaction component registered in Initialize.
        /// </summary>
        public void CleanIncompleteExplicitTransactions()
        {
            mTransactionOperations.CleanIncompleteExplicitTransactions();
        }

        /// <summary>
        /// Creates the base storage directory if missing, so file validation and the schedulers in
        /// Initialize find it present.
        /// </summary>
        void EnsureDbDirectoryExists()
        {
            if (!Directory.Exists(mStorageFiles.Paths.GetBaseDirectory()))
            {
                Directory.CreateDirectory(mStorageFiles.Paths.GetBaseDirectory());
            }
        }

        public void RegisterTransactionPendingToFinish(Guid trId)
        {
            mTransactionOperations.RegisterTransactionPendingToFinish(trId);
        }

        public void CleanCachesNotUsedSince(TimeSpan timeSpan)
        {
            mCachesContainer.CleanNotUsedSince(timeSpan);
        }

        /// <summary>
        /// Multi-instance servers get a sequencer built for several server instances sharing the
        /// storage; single servers get the standard one.
        /// </summary>
        static ISequences BuildSequences(StorageFiles storageFiles)
        {
            if (ServerConf.Get().IsMultiInstanceServer())
                return Sequencer.BuildForMultiInstance(storageFiles);

            return Sequencer.Build(storageFiles);
        }

        /// <summary>
        /// Multi-instance is checked first, so a multi-instance server always gets MultiInstance
        /// even when high-performance mode is enabled in the configuration. Otherwise the flag
        /// chooses between Standard and HighPerformance.
        /// </summary>
        static JetMode GetMemoryMappedStorageFileMode(FsConf config)
        {
            if (ServerConf.Get().IsMultiInstanceServer())
                return JetMode.MultiInstance;

            if (!config.IsHighPerfomanceModeEnabled)
                return JetMode.Standard;

            return JetMode.HighPerformance;
        }

        /// <summary>
        /// Starts the repository deletion scheduler only when deletion on schedule is enabled. It
        /// runs every DELETE_ON_SCHEDULE_FREQ milliseconds, with the configured grace period in
        /// days, and receives the cloud delete client, which is null without a cloud provider.
        /// </summary>
        void StartDeleteRepoScheduler()
        {
            if (!mFsConf.DeleteReposOnSchedule)
                return;

            mDeleteReposScheduler = new DeleteReposScheduler(
                mFsConf.UseOrganizations,
                mFsConf.DeleteReposOnSchedule_GracePeriodDays,
                DELETE_ON_SCHEDULE_FREQ,
                mStorageFiles,
                mDeleteFromCloud);

            mDeleteReposScheduler.Start();
        }

        /// <summary>
        /// Checks the same configuration flag and null field as the start method, so calling this
        /// when the scheduler never started does nothing. The field is cleared after stopping, so a
        /// second call also does nothing.
        /// </summary>
        void StopDeleteRepoScheduler()
        {
            if (!mFsConf.DeleteReposOnSchedule)
                return;

            if (mDeleteReposScheduler == null)
                return;

            mDeleteReposScheduler.Stop();
            mDeleteReposScheduler = null;
        }

        /// <summary>
        /// Starts a backup scheduler over the storage files only if the server configuration
        /// enables daily backups.
        /// </summary>
        void StartBackupScheduler()
        {
            if (!ServerConf.Get().IsDailyBackupEnabled())
                return;

            mBackupScheduler = new BackupScheduler(
                mStorageFiles);

            mBackupScheduler.Start();
        }

        void StopBackupScheduler()
        {
            if (mBackupScheduler == null)
                return;

            mBackupScheduler.Stop();
            mBackupScheduler = null;
        }

        /// <summary>
        /// Creates and starts the writing-activity registration that the data, block and repository
        /// stores receive.
        /// </summary>
        void StartRegisterWritingActivity()
        {
            mRegisterWritingActivity = new RegisterWritingActivity(mStorageFiles);

            mRegisterWritingActivity.Start();
        }

        void StopRegisterWritingActivity()
        {
            mRegisterWritingActivity.Stop();
        }

        /// <summary>
        /// Turns a configured concurrency limit into a semaphore. A value of zero or less yields
        /// null, and each provider client then falls back to the global throttle through ??. For
        /// example, upload 0 and global 8 gives uploads the shared 8-slot global semaphore; if the
        /// global value is also 0, the client receives null.
        /// </summary>
        static SemaphoreSlim BuildThrottle(int value, string name)
        {
            if (value <= 0)
                return null;
            mLog.DebugFormat("Throttle ({0}) initialized with {1}", name, value);
            return new SemaphoreSlim(value);
        }

        /// <summary>
        /// Validates the server id only when organizations are not used, and fails with a message
        /// built from the invalid value plus the valid-value explanation. Only the Azure setup
        /// calls it.
        /// </summary>
        static void CheckValidServerIdIfNeeded(
            bool useOrganizations, string serverId)
        {
            if (useOrganizations)
                return;

            CmAssert.AssertTrue(CloudFolderName.IsValidValue(serverId),
                string.Format(
                    "The 'serverid' value in the jet.conf file is not a valid one: '{0}'.\n",
                    serverId) +
                CloudFolderName.GetValidValueMessage(serverId));
        }

        /// <summary>
        /// Construction order matters because later objects take earlier ones as arguments.
        /// Transactions come before the transaction operations, the seid cache comes before the
        /// activator and ACL cache, and the provider clients come before the write-cache upload
        /// task that uses them. organizations, null when organizations are not used, is stored as
        /// the organization-id source every store receives.
        /// </summary>
        FsDatalayer(
            FsConf fsConf,
            StorageFiles storageFiles,
            int maxCachedTrees,
            ShareFolder shareFolder,
            Organizations organizations,
            CachesContainer cachesContainer,
            bool bEnableCaches)
        {
            mFsConf = fsConf;
            mStorageFiles = storageFiles;
            mMaxCachedTrees = maxCachedTrees;
            mShareFolder = shareFolder;
            mGetOrganizationId = organizations;
            mCachesContainer = cachesContainer;

            mTransactions = new ExplicitTransactions(storageFiles.Paths.GetBaseDirectory());
            // Starts the cleaner for old finished transactions as soon as the transactions object
            // exists.
            mTransactions.InitializeOldFinishedCleaner();

            mSequences = BuildSequences(mStorageFiles);

            mSeidCache = SeidCache.Build(mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mSeidActivator = new SeidActivator(
                mStorageFiles, mSeidCache, mShareFolder, organizations, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mAclCache = AclCache.Build(
                mStorageFiles, mSeidCache, shareFolder, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mAclIdCache = AclIdCache.Build(
                mStorageFiles, shareFolder, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

            mItemNameCache = ItemNameCache.Build(
                mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

            // Seid creation is serialized per organization. Multi-instance servers use a lock
            // named "seidcreation" placed in the share folder, single servers use a lock local to
            // this process.
            mSeidCreationLock = ServerConf.Get().IsMultiInstanceServer() ?
                LockPerOrganization.BuildForMultiInstance("seidcreation", shareFolder) :
                LockPerOrganization.BuildForSingleInstance();

            // The index and tree caches exist only when caching is enabled, otherwise these fields
            // stay null, and ResetCaches and the getters rely on that null to tell the modes
            // apart.
            if (bEnableCaches)
            {
                mChildItemIndexCache = ChildItemIndexCache.Build(
                    mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

                mRevisionIndexCache = RevisionIndexCache.Build(
                    mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

                mBlobIndexCache = BlobIndexCache.Build(mStorageFiles, cachesContainer, ServerConf.Get().IsMultiInstanceServer());

                mTreeCache = TreeCache.Build(
                    maxCachedTrees, cachesContainer, shareFolder, ServerConf.Get().IsMultiInstanceServer());
            }

            // Receives the revision index cache, which is null when caching is disabled.
            mTransactionOperations = new TransactionOperations(
                mTransactions, mStorageFiles, mAclIdCache, mAclCache, mRevisionIndexCache, mGetOrganizationId);

            // Starts automatic trimming of the shared caches container only for a positive size
            // limit in GB, together with the configured percentage to free.
            if (mFsConf.MaxCachesSizeInGb > 0)
            {
                mAutoCleanCaches = AutoCleanCachesContainer.StartNew(
                    mFsConf.MaxCachesSizeInGb,
                    mFsConf.MaxCachesSizePercentToFree,
                    cachesContainer);
            }

            string providerNames = string.Empty;
            // Asserts that at most one of the Azure connection string, S3 access key and Google
            // bucket is set, before any provider client is built. The provider blocks below all
            // assign the same fields, so this assert is what keeps their results from overwriting
            // each other.
            CmAssert.AssertTrue(CheckSingleCloudProvider.IsOk(
                fsConf.CloudConnectionString_Azure,
                fsConf.CloudAccessKeyId_S3,
                fsConf.CloudBucket_Google,
                out providerNames),
                "More than one cloud provider defined: " + providerNames);

            // A read cache path enables the local read cache. One LRU object is loaded from the
            // save file in that path and shared by the auto-save, auto-clean and auto-refresh
            // tasks and by the proxy, so all of them see the same usage order.
            if (!string.IsNullOrEmpty(fsConf.CloudBlobReadCachePath))
            {
                ProxyLeastRecentlyUsed proxyLru = new ProxyLeastRecentlyUsed();

                string lruSavePath = Path.Combine(fsConf.CloudBlobReadCachePath, "proxy-lru.dat");

                LoadLruCacheFromDisk.Run(lruSavePath, proxyLru);

                ILock mi_lock = null;
                MultiInstanceResetControlFile mi_resetControl = null;
                // On multi-instance servers the LRU is protected by a lock file and a
                // reset-control file in the share folder, both built for id 0 and object
                // "proxy-lru".
                if (ServerConf.Get().IsMultiInstanceServer())
                {
                    mi_lock = new MultiInstanceLock(
                        shareFolder.GetOrganizationLockPathForObject(0, "proxy-lru"));

                    mi_resetControl = new MultiInstanceResetControlFile(
                        shareFolder.GetControlPathForCache(0, "proxy-lru"));
                }

                // When there is no multi-instance lock, the auto-save task gets an in-memory lock
                // instead.
                mAutoSaveLru = AutoSaveStoreProxyLeastRecentlyUsed.StartNew(
                    lruSavePath,
                    proxyLru,
                    fsConf.CloudBlobReadCacheLruAutoSavePeriod,
                    mi_lock == null ? new StandardMemoryLock() : mi_lock,
                    mi_resetControl);

                // The GB limit is cast to ulong before multiplying, so the byte count is computed
                // in 64 bits. For example, 2 GB gives 2 × 1024³ = 2,147,483,648 bytes, which
                // exceeds the range of int.
                mAutoCleanCache = AutoCleanCacheContent.StartNew(
                    fsConf.CloudBlobReadCachePath, (ulong)fsConf.CloudBlobReadCacheMaxSizeInGb * 1024UL * 1024UL * 1024UL,
                    lruSavePath,
                    proxyLru,
                    fsConf.CloudBlobReadCacheLruSizeLimitCleanPeriod,
                    fsConf.CloudBlobReadCacheLruOutOfDiskCleanPeriod,
                    mi_lock, mi_resetControl);

                mAutoRefreshLru = AutoRefreshProxyLeastRecentlyUsedFromDisk.StartNew(
                    fsConf.CloudBlobReadCachePath,
                    proxyLru,
                    TimeSpan.Zero,
                    fsConf.CloudBlobReadCacheLruRebuildFromDiskPeriod);

                // The proxy reads through the cache directory and the shared LRU. It stays null
                // without a read cache path, and that null is passed to the cloud blob store,
                // cloud blob query and write-cache uploader.
                mProxy = Proxy.Build(fsConf.CloudBlobReadCachePath, proxyLru);
            }

            // Throttles are built only when some provider is configured, so without one all five
            // fields stay null.
            if (!string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure) ||
                !string.IsNullOrEmpty(fsConf.CloudAccessKeyId_S3) ||
                !string.IsNullOrEmpty(fsConf.CloudBucket_Google))
            {
                mCloudGlobalBlobThrottle = BuildThrottle(fsConf.CloudGlobalBlobThrottle, "global");
                mCloudUploadBlobThrottle = BuildThrottle(fsConf.CloudUploadBlobThrottle, "upload");
                mCloudDownloadBlobThrottle = BuildThrottle(fsConf.CloudDownloadBlobThrottle, "download");
                mCloudDeleteBlobThrottle = BuildThrottle(fsConf.CloudDeleteBlobThrottle, "delete");
                mCloudExistBlobThrottle = BuildThrottle(fsConf.CloudExistBlobThrottle, "exist");
            }

            UploadWriteCacheToCloud.IUploadToCloud uploadToCloud = null;
            // Azure setup uses one shared blob service client for upload, exist, download and
            // delete. Each operation receives its own throttle, or the global one when its own is
            // null.
            if (!string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure))
            {
                CheckValidServerIdIfNeeded(fsConf.UseOrganizations, fsConf.ServerId);

                BlobServiceClient client = BuildAzureClient.Build(fsConf.CloudConnectionString_Azure);

                uploadToCloud = new UploadToAzure(
                    fsConf.ServerId,
                    mCloudUploadBlobThrottle ?? mCloudGlobalBlobThrottle,
                    client);

                mExistOnCloud = new ExistsOnAzure(fsConf.ServerId, mCloudExistBlobThrottle ?? mCloudGlobalBlobThrottle, client);

                mDownloadFromCloud = new DownloadFromAzure(
                    fsConf.ServerId,
                    mCloudDownloadBlobThrottle ?? mCloudGlobalBlobThrottle,
                    client);

                mDeleteFromCloud = new DeleteFromAzure(
                    fsConf.ServerId,
                    mCloudDeleteBlobThrottle ?? mCloudGlobalBlobThrottle,
                    client);

                // The Azure prefix ignores the server id and organization id and depends only on
                // the repository id.
                mCalculateOrgIdRepIdPrefix =
                    (string serverId, uint orgId, RepId repId) =>
                    {
                        return AzureBlobKey.GetRepositoryBlobsPrefix(repId);
                    };
            }

            // Google setup reads the service-account key file given in the configuration. It sets
            // a 60-second timeout on the storage client's HTTP client, and that storage client
            // serves exists and delete. Upload and download use it too unless the HTTP API option
            // is on.
            if (!string.IsNullOrEmpty(fsConf.CloudBucket_Google))
            {
                GoogleCredential credentials =
                    GoogleCredential.FromFile(fsConf.CloudPrivateKeyFile_Google);

                StorageClient storageClient = StorageClient.Create(credentials);
                storageClient.Service.HttpClient.Timeout = new TimeSpan(0, 0, 60);
                mLog.InfoFormat("Google client service timeout set to 60 secs");

                // With the HTTP API option, upload and download each get their own HttpClient with
                // a one-minute timeout and the storage base URI, plus a credential scoped to
                // GoogleDefaultScopes. Each client is added to mHttpClients so CloseAllFiles
                // disposes it.
                if (fsConf.CloudUseHttpApi_Google)
                {
                    HttpClient client = new HttpClient()
                    {
                        Timeout = TimeSpan.FromMinutes(1),
                        BaseAddress = new Uri(GOOGLE_API_BASE_URI)
                    };

                    mHttpClients.Add(client);

                    uploadToCloud = new UploadToGoogleHttp(
                        client,
                        mFsConf.ServerId,
                        mFsConf.CloudBucket_Google,
                        mCloudUploadBlobThrottle ?? mCloudGlobalBlobThrottle,
                        credentials.CreateScoped(GoogleDefaultScopes));
                }
                else
                {
                    uploadToCloud = new UploadToGoogle(
                        mFsConf.ServerId,
                        mFsConf.CloudBucket_Google,
                        mCloudUploadBlobThrottle ?? mCloudGlobalBlobThrottle,
                        storageClient);
                }

                mExistOnCloud = new ExistsOnGoogle(
                    mFsConf.ServerId,
                    mFsConf.CloudBucket_Google,
                    mCloudExistBlobThrottle ?? mCloudGlobalBlobThrottle,
                    storageClient);

                if (fsConf.CloudUseHttpApi_Google)
                {
                    HttpClient client = new HttpClient()
                    {
                        Timeout = TimeSpan.FromMinutes(1),
                        BaseAddress = new Uri(GOOGLE_API_BASE_URI)
                    };

                    mHttpClients.Add(client);

                    mDownloadFromCloud = new DownloadFromGoogleHttp(
                        client,
                        mFsConf.ServerId,
                        mFsConf.CloudBucket_Google,
                        mCloudDownloadBlobThrottle ?? mCloudGlobalBlobThrottle,
                        credentials.CreateScoped(GoogleDefaultScopes));

                    mLog.Info("Using Google HTTP Client for download");
                }
                else
                {
                    mDownloadFromCloud = new DownloadFromGoogle(
                        mFsConf.ServerId,
                        mFsConf.CloudBucket_Google,
                        mCloudDownloadBlobThrottle ?? mCloudGlobalBlobThrottle,
                        storageClient);
                }

                mDeleteFromCloud = new DeleteFromGoogle(
                    mFsConf.ServerId,
                    mFsConf.CloudBucket_Google,
                    mCloudDeleteBlobThrottle ?? mCloudGlobalBlobThrottle,
                    storageClient);

                mCalculateOrgIdRepIdPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix;

                // The storage client is kept as the disposable cloud client, disposed in
                // CloseAllFiles.
                mDisposableCloudClient = storageClient;
            }

            // S3 setup builds one client from the access key, secret and region and uses it for
            // all four operations against CloudBucket_S3. The client is then kept for disposal.
            if (!string.IsNullOrEmpty(fsConf.CloudAccessKeyId_S3))
            {
                AmazonS3Client client = BuildS3Client.BuildClient(
                    fsConf.CloudAccessKeyId_S3, fsConf.CloudSecretAccessKey_S3, fsConf.CloudRegion_S3);

                uploadToCloud = new UploadToS3(
                    mFsConf.ServerId,
                    mFsConf.CloudBucket_S3,
                    mCloudUploadBlobThrottle ?? mCloudGlobalBlobThrottle,
                    client);

                mExistOnCloud = new ExistsOnS3(
                    mFsConf.ServerId,
                    mFsConf.CloudBucket_S3,
                    mCloudExistBlobThrottle ?? mCloudGlobalBlobThrottle,
                    client);

                mDownloadFromCloud = new DownloadFromS3(
                    mFsConf.ServerId,
                    mFsConf.CloudBucket_S3,
                    mCloudDownloadBlobThrottle ?? mCloudGlobalBlobThrottle,
                    client);

                mDeleteFromCloud = new DeleteFromS3(
                    mFsConf.ServerId,
                    mFsConf.CloudBucket_S3,
                    mCloudDeleteBlobThrottle ?? mCloudGlobalBlobThrottle,
                    client);

                mCalculateOrgIdRepIdPrefix = S3BlobKey.GetRepBlobsFolderPrefix;

                mDisposableCloudClient = client;
            }

            // A write cache path requires a configured provider, since the upload task needs an
            // uploader. The asserted uploader is whichever provider block ran last, and the
            // single-provider assert allows only one.
            if (!string.IsNullOrEmpty(fsConf.CloudBlobWriteCachePath))
            {
                CmAssert.AssertIsNotNull(uploadToCloud, "Cloud storage is not configured");

                mUploadWriteCacheToCloud = UploadWriteCacheToCloud.StartNew(
                    fsConf.CloudBlobWriteCachePath, mProxy, uploadToCloud);
            }

            // Database size usage tracking starts only when organizations are in use, with the
            // same organizations object passed for both parameters.
            if (organizations != null)
            {
                mUpdateDabataseSizeUsage = UpdateDabataseSizeUsage.Start(
                    mFsConf.BasePath, organizations, organizations);
            }
        }

        /// <summary>
        /// OAuth scopes applied to the Google credential for the HTTP API upload and download
        /// clients.
        /// </summary>
        static readonly string[] GoogleDefaultScopes = {
            "https://www.googleapis.com/auth/cloud-platform",
            "https://www.googleapis.com/auth/pubsub"
        };

        /// <summary>
        /// HTTP clients created for the Google HTTP API option, disposed together in CloseAllFiles.
        /// </summary>
        readonly List<HttpClient> mHttpClients = new List<HttpClient>();

        readonly FsConf mFsConf;
        readonly StorageFiles mStorageFiles;
        readonly ShareFolder mShareFolder;

        readonly ExplicitTransactions mTransactions;
        readonly TransactionOperations mTransactionOperations;

        /// <summary>
        /// Not readonly because ResetSequencerForTesting, ResetCaches and Initialize replace these
        /// after construction. The four index and tree cache fields stay null when caching was
        /// disabled at construction.
        /// </summary>
        ISequences mSequences;
        SeidCache mSeidCache;
        SeidActivator mSeidActivator;
        AclCache mAclCache;
        AclIdCache mAclIdCache;
        ItemNameCache mItemNameCache;
        ChildItemIndexCache mChildItemIndexCache;
        RevisionIndexCache mRevisionIndexCache;
        BlobIndexCache mBlobIndexCache;
        TreeCache mTreeCache;
        RegisterWritingActivity mRegisterWritingActivity;

        readonly CachesContainer mCachesContainer;
        readonly int mMaxCachedTrees;
        readonly IGetOrganizationId mGetOrganizationId;
        readonly ILockPerOrganization mSeidCreationLock;

        readonly AutoCleanCachesContainer mAutoCleanCaches;

        /// <summary>
        /// Set only while deletion on schedule runs; null otherwise.
        /// </summary>
        DeleteReposScheduler mDeleteReposScheduler;
        /// <summary>
        /// 12 × 60 × 60 × 1000 = 43,200,000 milliseconds.
        /// </summary>
        const int DELETE_ON_SCHEDULE_FREQ = 12 * 60 * 60 * 1000; // 12 hours

        BackupScheduler mBackupScheduler;

        /// <summary>
        /// Read-cache objects; all remain null when no read cache path is configured.
        /// </summary>
        readonly Proxy mProxy;
        readonly AutoSaveStoreProxyLeastRecentlyUsed mAutoSaveLru;
        readonly AutoCleanCacheContent mAutoCleanCache;
        readonly AutoRefreshProxyLeastRecentlyUsedFromDisk mAutoRefreshLru;

        /// <summary>
        /// Cloud provider objects, assigned by whichever single provider block ran. All remain null
        /// without a provider, and that null is how EraseCloudOrganization and GetDataStore detect
        /// a non-cloud setup.
        /// </summary>
        readonly UploadWriteCacheToCloud mUploadWriteCacheToCloud;
        readonly IDeleteFromCloud mDeleteFromCloud;
        readonly IDownloadFromCloud mDownloadFromCloud;
        readonly Func<string, uint, RepId, string> mCalculateOrgIdRepIdPrefix;
        readonly IExistOnCloud mExistOnCloud;
        readonly IDisposable mDisposableCloudClient;
        readonly UpdateDabataseSizeUsage mUpdateDabataseSizeUsage;

        /// <summary>
        /// Per-operation concurrency limits. Null when the configured value is zero or less, or
        /// when no provider is configured.
        /// </summary>
        readonly SemaphoreSlim mCloudGlobalBlobThrottle;
        readonly SemaphoreSlim mCloudUploadBlobThrottle;
        readonly SemaphoreSlim mCloudDownloadBlobThrottle;
        readonly SemaphoreSlim mCloudDeleteBlobThrottle;
        readonly SemaphoreSlim mCloudExistBlobThrottle;

        const string GOOGLE_API_BASE_URI = "https://storage.googleapis.com/";

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
