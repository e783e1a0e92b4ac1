/*
 * Copies a branch's history, or a whole repository when no source branch is given, from a remote
 * server into a local repository, then brings over the file data. DoExecute takes one of two
 * paths. The Hydrate path only downloads revision data that is missing locally. The fetch path
 * asks the remote server to build a package, polls until it is ready, downloads it, and hands it
 * to a Pusher that writes the metadata. The Pusher, held in a volatile field, then supplies both
 * the source revisions and the id translation for the data copy, and cancel and status requests
 * also read it.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.Utils;

using Codice.CM.Common;
using Codice.CM.Common.Blobs;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using Codice.CM.Common.Replication;

using Codice.CM.Data;

using Codice.CM.Interfaces;

using Codice.CM.Server;
using Codice.CM.Server.Serialization;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Server.Encryption;
using Codice.CM.Server.Replication.Data;
using Codice.CM.Server.Replication.Hydrate;

using Codice.Client.Common.Threading;
using Codice.Client.Common.FsNodeReaders;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Pull-side replication: the remote server is the source and mRepId names the local
    /// destination repository.
    /// </summary>
    public class RemoteFetchOperation : RemoteReplicationOperation
    {
        /// <summary>
        /// Only stores its arguments; no remote call is made until DoExecute. The remote call
        /// context is tied to the organization parsed from the source server string, so later
        /// remote calls use that organization with the given credentials.
        /// </summary>
        public RemoteFetchOperation(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranch,
            RepId repId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId)
        {
            mSrcAuth = srcAuth;
            mRemoteRepInfo = srcRepInfo;
            mSrcBranchInfo = srcBranch;
            mRepId = repId;

            mRemoteCallContext = new RemoteCallContext(ServerOrganizationParser.GetOrganizationFromServer(srcRepInfo.Server), srcAuth);
            mbFetchACLs = IsOptionSet(options, FetchOptions.FetchAcls);
            mTranslationMode = translationMode;
            mTranslationTable = translationTable;

            mTrId = trId;

            mOptions = options;

            SetStatus(new ReplicationStatus { Status = EnumReplicationStatus.OperationStartingFetch });
        }

        /// <summary>
        /// Builds the repository info from the local repository handler. The replication log entry
        /// id is added only once a Pusher exists, so before the push phase starts the result
        /// carries no log entry id.
        /// </summary>
        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            ReplicationOperationBasicInfo opInfo = new ReplicationOperationBasicInfo();

            IRepositoryHandler repHandler = (IRepositoryHandler)ServiceGarage.Get().
                FindExternalService("RepositoryHandler");

            opInfo.repInfo = repHandler.GetRepositoryInfo(mRepId);
            opInfo.brInfo = ResolveFetchBranchInfo(mRepId, mSrcBranchInfo, mPusher, mOptions);

            if (mPusher == null)
                return opInfo;

            opInfo.replicationLogEntryId = mPusher.ReplicationLogEntryId;

            return opInfo;
        }

        public override RepId GetOperationRepId()
        {
            return mRepId;
        }

        /// <summary>
        /// Cloud storage and encryption settings are resolved first, because both the decryptor and
        /// the choice of data reader depend on them.
        /// </summary>
        protected override void DoExecute()
        {
            bool bIsFederatedEncrypted;
            CloudStorageSasConfiguration storageConfiguration;

            CalculateCloudStorageAndEncryption(
                mRemoteRepInfo.Server, mSrcAuth.User, CloudStorageAccessModes.Read,
                out mCloudOrganizationRegion, out bIsFederatedEncrypted, out storageConfiguration);

            IReplicationHandler remoteReplicationHandler = GetRemoteReplicationHandler();

            // The remote keep-alive is lengthened for the whole operation and restored in the
            // finally block, so it is put back even when the fetch or hydrate throws.
            TransactionTimeOut longTransactionOut = SetLongTransactionKeepAlive(remoteReplicationHandler);

            // Incoming packets are decrypted with the remote server's settings, honouring
            // federated encryption, while the encryptor is built for this server's full name with
            // that flag set to false.
            IDataPacketDecryptor decryptor = DataCryptoServiceProvider.GetServerDecryptor(
                mRemoteRepInfo.Server, bIsFederatedEncrypted);
            IDataPacketEncryptor encryptor = DataCryptoServiceProvider.GetServerEncryptor(
                ServerSettings.Get().GetFullServer(), false);

            try
            {
                if (IsOptionSet(mOptions, FetchOptions.Hydrate))
                {
                    Hydrate(
                        remoteReplicationHandler,
                        decryptor,
                        encryptor,
                        storageConfiguration);
                    return;
                }

                Fetch(
                    remoteReplicationHandler,
                    decryptor,
                    encryptor,
                    storageConfiguration);
            }
            finally
            {
                RestoreTransactionKeepAlive(remoteReplicationHandler, longTransactionOut);
            }
        }

        protected override ReplicationStatus GetRemoteOpStatus()
        {
            if (mPusher == null)
                return null;

            return mPusher.GetStatus();
        }

        /// <summary>
        /// Hydrate runs no Pusher, so cancelling it needs no work here. Without a Pusher there is
        /// nothing to stop; otherwise this blocks in WaitForCancel until the Pusher has stopped.
        /// </summary>
        protected override void DoCancel(IReplicationHandler replicationHandler)
        {
            if (IsOptionSet(mOptions, FetchOptions.Hydrate))
                return;

            if (mPusher == null)
            {
                mLog.InfoFormat("RemoteFetch performing cancel. Push phase is finished. Nothing to do.");
                return;
            }

            mLog.InfoFormat("RemoteFetch performing cancel");

            mPusher.Cancel();
            mPusher.WaitForCancel();

            mLog.InfoFormat("RemoteFetch cancel finished in pusher");
        }

        /// <summary>
        /// Works out which revisions are missing locally and copies only their data. A null
        /// HydrateInfo still reports completion, with no data info. The translator that comes with
        /// the HydrateInfo maps ids in both directions.
        /// </summary>
        void Hydrate(
            IReplicationHandler remoteReplicationHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            CloudStorageSasConfiguration storageConfiguration)
        {
            HydrateInfo hydrateInfo = HydrateOperation.CalculateHydrateInfo(
                mRepId,
                mRemoteRepInfo,
                mSrcBranchInfo,
                mLocalCallContext,
                mRemoteCallContext,
                remoteReplicationHandler,
                mCancelToken,
                SetStatus);

            if (IsCanceled())
                return;

            if (hydrateInfo == null)
            {
                SetAsCompleted(null);
                return;
            }

            IntroduceData(
                hydrateInfo.RevisionsToHydrate,
                remoteReplicationHandler,
                decryptor,
                encryptor,
                storageConfiguration,
                hydrateInfo.Translator.RemoteToLocalIdTranslator,
                hydrateInfo.Translator.LocalToRemoteIdTranslator);

            // The created-revisions count is the number of revisions requested for hydration, not
            // a count confirmed by the writer.
            ReplicatedDataInfo repDataInfo = new ReplicatedDataInfo()
            {
                CreatedRevs = hydrateInfo.RevisionsToHydrate.Count
            };

            SetAsCompleted(repDataInfo);
        }

        /// <summary>
        /// The steps must run in this order: check compatibility, get the package, push the
        /// metadata, then copy the data. The data step needs mPusher, which PushMetadata creates.
        /// </summary>
        void Fetch(
            IReplicationHandler replicationHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            CloudStorageSasConfiguration storageConfiguration)
        {
            CheckSyncCompatibility(replicationHandler, mRepId, mRemoteRepInfo, true);

            string fetchedPackageFileName = GetRemotePackage(replicationHandler);

            // A null file name covers several cases: a cancel, an Error status from the remote
            // server, or parameters that could not be computed because of a cancel. In each case
            // the fetch ends without reporting completion.
            if (fetchedPackageFileName == null)
                return;

            if (IsCanceled())
                return;

            PushMetadata(fetchedPackageFileName, GetFetchTimeSpan());

            if (IsCanceled())
                return;

            if (!IsOptionSet(mOptions, FetchOptions.NoData))
            {
                List<RevisionInfo> srcFileRevs = mPusher.GetSrcFileRevisions();
                // The Pusher itself translates remote ids to local ones. No local-to-remote
                // translator is passed on the fetch path.
                IntroduceData(srcFileRevs, replicationHandler, decryptor, encryptor, storageConfiguration, mPusher, null);
            }

            SetAsCompleted(mPusher.GetDataInfo());
        }

        /// <summary>
        /// Completion is reported as DataWritten with progress reset to 0 and the given data info,
        /// which may be null.
        /// </summary>
        void SetAsCompleted(ReplicatedDataInfo dataInfo)
        {
            SetStatus(new ReplicationStatus
            {
                Status = EnumReplicationStatus.DataWritten,
                Info = dataInfo,
                Progress = 0,
            });
        }

        /// <summary>
        /// Returns at once on a null or empty revision list, so no reader or writer is built.
        /// Otherwise revisions stream from the chosen reader into a LocalDataWriter bound to the
        /// local repository and to transaction mTrId.
        /// </summary>
        void IntroduceData(
            List<RevisionInfo> srcFileRevs,
            IReplicationHandler replicationHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            CloudStorageSasConfiguration storageConfig,
            IObjectTranslator remoteToLocalObjTranslator,
            IObjectTranslator localToRemoteObjTranslator)
        {
            if (srcFileRevs == null || srcFileRevs.Count == 0)
                return;

            IReplicationDataReader dataReader = BuildReplicationDataReader(
                replicationHandler, decryptor, encryptor, storageConfig, localToRemoteObjTranslator, srcFileRevs);

            IReplicationDataWriter dataWriter = new LocalDataWriter(mRepId, mLocalCallContext, remoteToLocalObjTranslator, mTrId);

            IntroduceData(srcFileRevs, dataReader, dataWriter);

            if (storageConfig == null)
                return;

            if (!mLog.IsDebugEnabled())
                return;

            // This cast holds because a non-null storage configuration always makes
            // BuildReplicationDataReader return an AzureDataReader.
            AzureDataReader azureDataReader = (AzureDataReader)dataReader;
            CloudTransferStats.Stats stats = azureDataReader.GetDownloadStats();

            mLog.DebugFormat(
                "Downloaded {0} blobs ({1}) from repository {2} in {3} ms. " +
                "Details: TotalRetries:{4} TotalDownloadedSizeWithRetries:{5}" +
                "TotalMissing:{6} TotalErrors:{7}",
                stats.TotalBlobs,
                Codice.Client.Common.SizeConverter.ConvertToSizeString(stats.TotalBlobsSizeInBytes),
                mRemoteRepInfo.Id,
                stats.TotalTimeInMs,
                stats.TotalRetries,
                Codice.Client.Common.SizeConverter.ConvertToSizeString(stats.TotalTransmittedSizeInBytes),
                stats.MissingBlobs,
                stats.FailedBlobs);
        }

        /// <summary>
        /// With no cloud storage configuration, data is read through the remote server's item
        /// handler. Otherwise blobs are read straight from storage, and cloud usage is reported
        /// back through the remote info handler.
        /// </summary>
        IReplicationDataReader BuildReplicationDataReader(
            IReplicationHandler replicationHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            CloudStorageSasConfiguration storageConfig,
            IObjectTranslator objTranslator,
            List<RevisionInfo> srcFileRevs)
        {
            if (storageConfig == null)
            {
                IItemHandler itemHandler = (IItemHandler)GetRemoteService(mRemoteRepInfo.Server,
                    typeof(IItemHandler), "ItemHandler");

                return new RemoteDataReader(mRemoteRepInfo.Id, mRemoteCallContext,
                    decryptor, encryptor, itemHandler, objTranslator);
            }

            BlobHandler blobHandler = BlobHandler.Build(mRemoteRepInfo.Id, storageConfig);
            IInfoHandler infoHandler = GetRemoteInfoHandler(mRemoteRepInfo.Server);

            NotifyCloudUsage notifyCloudUsage = new NotifyCloudUsage(
                mRemoteRepInfo, mRemoteCallContext, infoHandler);

            // The number of parallel blob readers is derived from the revisions to copy and the
            // configured maximum of blob readers.
            int numberOfBlobWorkers = BlobWorkers.GetNumberOfBlobWorkers(srcFileRevs, ServerConf.Get().GetMaxBlobReaders());

            return new AzureDataReader(blobHandler, decryptor, encryptor, objTranslator,
                notifyCloudUsage, numberOfBlobWorkers);
        }

        /// <summary>
        /// A clone takes its parameters from the base class. A branch fetch first gets the branch's
        /// changesets from the remote server, then compares them with local ones inside a local
        /// transaction.
        /// </summary>
        ReplicationParameters GetReplicationParameters(IReplicationHandler replicationHandler)
        {
            if (IsCloneOperation())
                return GetCloneReplicationParameters();

            ReplicatedBranchChangesets srcChangesets;

            srcChangesets = GetRemoteCsets(replicationHandler, mRemoteRepInfo, mSrcBranchInfo.GUID);

            if (IsCanceled())
                return null;

            return GetReplicationParametersWithTransactedCall(replicationHandler, srcChangesets);
        }

        bool IsCloneOperation()
        {
            return mSrcBranchInfo == null;
        }

        /// <summary>
        /// Asks the remote server to build the package under transaction mTrId, polls its status
        /// until it is done, then downloads the file. Returns null on cancel or on an Error status,
        /// and rethrows any exception.
        /// </summary>
        string GetRemotePackage(IReplicationHandler replicationHandler)
        {
            ReplicationStatus replicationStatus = new ReplicationStatus();
            replicationStatus.Status = EnumReplicationStatus.CalculatingInitialChangeset;

            SetStatus(replicationStatus);

            if (IsCanceled())
                return null;

            ReplicationParameters parameters = GetReplicationParameters(replicationHandler);

            if (parameters == null)
                return null;

            // Remote calls from here on carry mTrId, so the remote server ties the package job and
            // its status polling to this operation.
            mRemoteCallContext.Set(mTrId);

            try
            {
                replicationHandler.StartGetPackage(mRemoteRepInfo,
                    mSrcBranchInfo == null ? Guid.Empty : mSrcBranchInfo.GUID, parameters);

                mLog.DebugFormat("Fetching remote op {0}", mTrId.ToString());

                replicationStatus = GetReplicationStatus(mTrId, replicationHandler);
                SetStatus(replicationStatus);

                // Polls every 500 ms, or every 100 ms under unit testing. It stops on
                // FetchingFinished, Error or a local cancel. For example, a package that takes 3 s
                // to build gets about six polls.
                do
                {
                    if (ServerConf.UnitTesting)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(500);
                    }

                    replicationStatus = GetReplicationStatus(mTrId, replicationHandler);

                    SetStatus(replicationStatus);
                }
                while (!IsCanceled() && replicationStatus.Status != EnumReplicationStatus.FetchingFinished &&
                    replicationStatus.Status != EnumReplicationStatus.Error);

                if (IsCanceled())
                {
                    // On a local cancel the remote server is told to drop the transaction, so it
                    // stops building the package.
                    replicationHandler.Cancel(mTrId);
                    mLog.ErrorFormat("Cancelling remote transaction {0}", mTrId);
                    return null;
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error retrieving remote package {0} {1}",
                    e.Message, e.StackTrace);
                throw;
            }
            finally
            {
                // Runs on success, cancel and failure alike, so later local calls never run under
                // the remote transaction context.
                mRemoteCallContext.ClearTransaction();
                mLocalCallContext.Set();
            }

            if (replicationStatus.Status == EnumReplicationStatus.Error)
            {
                mLog.ErrorFormat("Error status retrieved by the remote server");
                return null;
            }

            // The download uses the plain remote context, without mTrId set by Set(mTrId), even
            // though the handler is given mTrId to find the package.
            mRemoteCallContext.Set();

            try
            {
                return ServerPackageIO.DownloadRemotePackage(
                    mTrId, replicationHandler, DownloadRemotePackageProgressDelegate);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error retrieving remote package {0} {1}",
                    e.Message, e.StackTrace);

                // A failed download also cancels the remote transaction before rethrowing, so the
                // remote server does not keep the package job.
                replicationHandler.Cancel(mTrId);
                throw;
            }
            finally
            {
                mRemoteCallContext.Save();
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// Progress is set to the bytes received so far. A total of -1 means the size is unknown,
        /// and in that case Info is left unchanged.
        /// </summary>
        void DownloadRemotePackageProgressDelegate(long sizeInBytes, long totalSizeInBytes)
        {
            ReplicationStatus replicationStatus = GetStatus();
            replicationStatus.Progress = sizeInBytes;

            if (totalSizeInBytes != -1)
            {
                if (replicationStatus.Info == null)
                    replicationStatus.Info = new ReplicatedDataInfo();

                replicationStatus.Info.CreatedACLs = totalSizeInBytes;
                replicationStatus.Info.CreatedAttributeReals = 101;
            }

            SetStatus(replicationStatus);
        }

        /// <summary>
        /// The local lookups run inside an implicit transaction: it is committed on success and
        /// rolled back before rethrowing on failure. The finally block puts mTrId back on the local
        /// context.
        /// </summary>
        ReplicationParameters GetReplicationParametersWithTransactedCall(
            IReplicationHandler replicationHandler,
            ReplicatedBranchChangesets srcChangesets)
        {
            mLocalCallContext.SetImplicitTransaction();

            TransactionManager.Get().Implicit.Create();

            try
            {
                ReplicationParameters parameters = GetReplicationParameters(replicationHandler, srcChangesets);

                TransactionManager.Get().Implicit.Commit();

                return parameters;
            }
            catch (Exception)
            {
                TransactionManager.Get().Implicit.Rollback();
                throw;
            }
            finally
            {
                mLocalCallContext.RestoreTransaction(mTrId);
            }
        }

        /// <summary>
        /// Compares the source branch's changesets with those the local repository already holds
        /// for the same branch GUID. The result says what the package must contain.
        /// </summary>
        ReplicationParameters GetReplicationParameters(IReplicationHandler replicationHandler,
            ReplicatedBranchChangesets srcChangesets)
        {
            ReplicatedChangesetInfo[] dstChangesetsOnBranchMapping =
                GetChangesetsOnBranch(mRepId, mSrcBranchInfo.GUID);

            if (IsCanceled())
                return null;

            MissingReplicationChangesets replParams =
                PackageChangesetsCalculator.CalculateMissingChangesets(
                    srcChangesets.ChangesetsOnBranch,
                    dstChangesetsOnBranchMapping);

            return GetReplicationParameters(
                replicationHandler, srcChangesets.ParentChangeset, replParams);
        }

        /// <summary>
        /// Returns the source parent changeset id only when a changeset with that GUID exists
        /// locally and is complete. Otherwise it returns -1. Example: the parent is found by GUID
        /// but bIsComplete is false, so the result is -1.
        /// </summary>
        protected override long CalculateParentChangesetId(IReplicationHandler replicationHandler,
            ReplicatedChangesetInfo srcParentChangeset)
        {
            if (srcParentChangeset == null)
                return -1;

            long repMapId = DataQueryFactory.Get().GetObjectIdFromGuid(mRepId,
                srcParentChangeset.GUID, ObjectType.ChangeSet);

            if (repMapId == -1)
                return -1;

            ChangesetInfo parentInfo = DataQueryFactory.Get().FindChangesetByObjectId(
                mRepId, repMapId);

            if (parentInfo == null)
                return -1;

            if (!parentInfo.bIsComplete)
                return -1;

            return srcParentChangeset.ChangesetId;
        }

        /// <summary>
        /// mPusher is assigned before Push starts, so cancel and status requests can reach it
        /// during the push. The status is cleared first so that the Pusher's own status is what
        /// gets reported.
        /// </summary>
        void PushMetadata(string packageFile, TimeSpan timespan)
        {
            mLocalCallContext.Set();

            mPusher = GetPusher(mRepId, packageFile, mTranslationMode,
                mTranslationTable, timespan);

            SetStatus(null);

            mPusher.Push();
        }

        /// <summary>
        /// Virtual so that a derived class can supply its own Pusher.
        /// </summary>
        protected virtual Pusher GetPusher(RepId repId, string packageFile, EnumReplicationSEIDTranslationMode translationMode,
                                     SEIDTranslationTable translationTable, TimeSpan timespan)
        {
            return new Pusher(repId, packageFile, translationMode, translationTable, timespan);
        }

        /// <summary>
        /// Returns null for a clone and the remote branch unchanged for hydrate. On the file-system
        /// data layer with a Pusher it asks the Pusher; otherwise it looks the branch up locally by
        /// GUID.
        /// </summary>
        static BranchInfo ResolveFetchBranchInfo(RepId repId, BranchInfo remoteBrInfo, Pusher pusher, FetchOptions options)
        {
            if (remoteBrInfo == null)
                return null;

            if (IsOptionSet(options, FetchOptions.Hydrate))
                return remoteBrInfo;

            if (Codice.CM.Data.Datalayer.IsFsDatalayer && pusher != null)
                return pusher.ResolveBranchInfo(remoteBrInfo.GUID);

            IBranchHandler branchHandler = (IBranchHandler)ServiceGarage.Get().
                FindExternalService("BranchHandler");

            return branchHandler.GetBranchInfo(
                repId, remoteBrInfo.GUID);
        }

        /// <summary>
        /// The clock offset between the two servers is passed to the Pusher, which receives it
        /// along with the package.
        /// </summary>
        TimeSpan GetFetchTimeSpan()
        {
            return CalculateServersTimeOffset(mRemoteRepInfo.Server);
        }

        /// <summary>
        /// True only when every bit of option is set. For example, Hydrate|NoData tested against
        /// Hydrate gives true, and tested against FetchAcls gives false.
        /// </summary>
        static bool IsOptionSet(FetchOptions options, FetchOptions option)
        {
            return (options & option) == option;
        }

        readonly RepId mRepId;
        readonly BranchInfo mSrcBranchInfo;
        readonly EnumReplicationSEIDTranslationMode mTranslationMode;
        readonly SEIDTranslationTable mTranslationTable;
        readonly FetchOptions mOptions;
        /// <summary>
        /// Volatile so that reads in GetRemoteOpStatus, DoCancel and GetReplicationOperationInfo
        /// see the Pusher assigned in PushMetadata.
        /// </summary>
        volatile Pusher mPusher;
        Credentials mSrcAuth;
    }
}
