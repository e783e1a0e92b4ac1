/*
 * Pushes one branch, or the whole repository when no branch is given, from a local repository to a
 * repository on another server. DoExecute runs the phases in a fixed order, checking for cancel
 * between them. First it builds a replication package of the changesets the destination lacks.
 * Next it uploads that package and polls the remote import until it ends. Then it copies file data
 * through cloud blob storage or through the remote handler, and finally closes the remote
 * transaction. Every remote call switches to the remote call context and restores the local one in
 * a finally block, so later local queries run under the local identity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Encryption;
using Codice.CM.Server.Replication.Clone;
using Codice.CM.Server.Replication.Data;
using SecurityManager;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common.Blobs;
using Codice.Client.Common.FsNodeReaders;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// The replication handler passed through the phases is the destination's. mTrId names the
    /// remote transaction used for cancel, polling and finish.
    /// </summary>
    public class RemotePushOperation : RemoteReplicationOperation
    {
        /// <summary>
        /// Combines the source repository's info, found through the repository handler service,
        /// with the pushed branch. The branch is null for a clone.
        /// </summary>
        public override ReplicationOperationBasicInfo GetReplicationOperationInfo()
        {
            ReplicationOperationBasicInfo opInfo = new ReplicationOperationBasicInfo();
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");
            opInfo.repInfo = repHandler.GetRepositoryInfo(mRepId);
            opInfo.brInfo = mBrInfo;
            return opInfo;
        }

        public override RepId GetOperationRepId()
        {
            return mRepId;
        }

        /// <summary>
        /// The remote call context is built from the organization parsed out of the destination
        /// server plus the destination credentials, so every remote call carries that identity. The
        /// status starts at OperationStartingFetch, so a caller sees a state before DoExecute runs.
        /// </summary>
        internal RemotePushOperation(
            RepId srcRepId,
            BranchInfo brInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchACLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId)
        {
            mDstAuth = dstAuth;
            mRemoteRepInfo = dstRepInfo;
            mBrInfo = brInfo;
            mRepId = srcRepId;

            mRemoteCallContext = new RemoteCallContext(
                ServerOrganizationParser.GetOrganizationFromServer(dstRepInfo.Server),
                dstAuth);

            mbFetchACLs = bFetchACLs;
            mbCheckConflicts = bCheckConflicts;
            mTranslationMode = translationMode;
            mTranslationTable = translationTable;
            mTrId = trId;

            ReplicationStatus status = new ReplicationStatus();
            status.Status = EnumReplicationStatus.OperationStartingFetch;
            SetStatus(status);
        }

        /// <summary>
        /// Phases run as compatibility check, package build, metadata push, data copy and finish. A
        /// cancel between any two returns early and skips the rest.
        /// </summary>
        protected override void DoExecute()
        {
            bool bEncrypt = false;
            CloudStorageSasConfiguration storageConfiguration = null;
            // Yields a cloud storage configuration, or null, plus the encryption flag used for the
            // destination encryptor below. A null configuration selects the standard data path in
            // IntroduceData.
            CalculateCloudStorageAndEncryption(
                mRemoteRepInfo.Server,
                mDstAuth.User,
                CloudStorageAccessModes.Write,
                out mCloudOrganizationRegion,
                out bEncrypt,
                out storageConfiguration);

            IReplicationHandler replicationHandler = GetRemoteReplicationHandler();

            TransactionTimeOut timeOut = new TransactionTimeOut();

            // Remote stays -1 if the run stops before the remote keep-alive is set after the
            // package is built.
            timeOut.Local = SetLocalLongTransactionKeepAlive();
            timeOut.Remote = -1;

            // Data read from this server is decrypted with the local server's settings and
            // re-encrypted for the destination, encrypting only when the cloud calculation asked
            // for it.
            var decryptor = DataCryptoServiceProvider.GetServerDecryptor(
                ServerSettings.Get().GetFullServer(), false);
            var encryptor = DataCryptoServiceProvider.GetServerEncryptor(
                mRemoteRepInfo.Server, bEncrypt);

            try
            {
                CheckSyncCompatibility(replicationHandler, mRepId, mRemoteRepInfo, false);
                string packageFile = GetReplicationPackage(replicationHandler);

                if (IsCanceled())
                    return;

                timeOut.Remote = SetRemoteLongTransactionKeepAlive(replicationHandler);

                // Returns false when the remote import ends in Error or OperationAbandoned, so no
                // file data is sent.
                if (!PushMetadata(replicationHandler, packageFile))
                    return;

                if (IsCanceled())
                    return;

                IntroduceData(
                    replicationHandler,
                    decryptor,
                    encryptor,
                    storageConfiguration);

                if (IsCanceled())
                    return;

                Finish(replicationHandler);
            }
            finally
            {
                // Runs on success, cancel or exception, with the remote value still -1 if the
                // remote keep-alive was never set.
                RestoreTransactionKeepAlive(replicationHandler, timeOut);
            }
        }

        /// <summary>
        /// A non-null storage configuration means file data goes straight to blob storage.
        /// Otherwise it goes through the remote handler.
        /// </summary>
        void IntroduceData(
            IReplicationHandler replicationHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            CloudStorageSasConfiguration storageConfiguration)
        {
            if(storageConfiguration != null)
            {
                IntroduceDataOnCloud(
                    replicationHandler,
                    decryptor,
                    encryptor,
                    storageConfiguration);
                return;
            }

            IntroduceDataOnStandard(
                replicationHandler,
                decryptor,
                encryptor);
        }

        /// <summary>
        /// Asks the destination which files the imported metadata needs, then uploads their content
        /// as blobs. If the remote list is null or empty, nothing is transferred.
        /// </summary>
        void IntroduceDataOnCloud(
            IReplicationHandler replicationHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor,
            CloudStorageSasConfiguration storageConfiguration)
        {
            IList<PushedFile> fileRevs = GetPushedFileRevisions(replicationHandler);
            if (fileRevs == null || fileRevs.Count == 0)
                return;

            List<RevisionInfo> srcRevs = new List<RevisionInfo>();
            PushedFileObjectTranslator translator = new PushedFileObjectTranslator();
            // Each pushed file gives the source revision to read and a translation entry the
            // writer uses to map it to its destination object.
            foreach (PushedFile pushedFile in fileRevs)
            {
                srcRevs.Add(pushedFile.SrcRevInfo);
                translator.AddTranslation(pushedFile);
            }

            BlobHandler blobHandler = BlobHandler.Build(mRemoteRepInfo.Id, storageConfiguration);
            AzureTransactionAliveKeeper keepAliver =
                new AzureTransactionAliveKeeper(mTrId, mRemoteCallContext, replicationHandler);

            IInfoHandler remoteInfoHandler = GetRemoteInfoHandler(mRemoteRepInfo.Server);

            NotifyCloudUsage cloudUsageNotifier = new NotifyCloudUsage(
                mRemoteRepInfo,
                mRemoteCallContext,
                remoteInfoHandler);

            // The worker count comes from the revisions to write, with the configured maximum blob
            // writers as the cap passed in.
            int blobWorkers = BlobWorkers.GetNumberOfBlobWorkers(
                srcRevs, 
                ServerConf.Get().GetMaxBlobWriters());

            AzureDataWriter writer = new AzureDataWriter(
                mRemoteRepInfo.Id,
                blobHandler,
                translator,
                keepAliver,
                cloudUsageNotifier,
                blobWorkers);

            PushLocalDataReader dataReader = new PushLocalDataReader(
                mRepId,
                (mBrInfo == null) ? null : mBrInfo.Name,
                mLocalCallContext,
                decryptor,
                encryptor,
                srcRevs);

            base.IntroduceData(srcRevs, dataReader, writer);

            // Upload statistics are fetched and formatted only when debug logging is on.
            if (!mLog.IsDebugEnabled())
                return;

            CloudTransferStats.Stats stats = writer.GetUploadStats();

            mLog.DebugFormat(
                    "Uploaded {0} blobs ({1}) to repository {2} in {3} ms. Details: "+
                    "TotalRetries:{4} TotalUploadedSizeWithRetries:{5}"+
                    "TotalMissing:{6} TotalErrors:{7}",
                    stats.TotalBlobs,
                    SizeConverter.ConvertToSizeString(stats.TotalBlobsSizeInBytes),
                    mRemoteRepInfo.Id,
                    stats.TotalTimeInMs,
                    stats.TotalRetries,
                    SizeConverter.ConvertToSizeString(stats.TotalTransmittedSizeInBytes),
                    stats.MissingBlobs,
                    stats.FailedBlobs);
        }

        /// <summary>
        /// Sends file data through the remote replication handler within transaction mTrId. It
        /// returns without work when the destination reports no pushed revisions.
        /// </summary>
        void IntroduceDataOnStandard(
            IReplicationHandler replicationHandler,
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor)
        {
            List<RevisionInfo> fileRevs = GetFileRevs(replicationHandler);
            if (fileRevs == null || fileRevs.Count == 0)
                return;

            IReplicationDataWriter dataWriter = new RemoteDataWriter(
                mRemoteRepInfo.Id, mTrId, mRemoteCallContext, replicationHandler);

            IReplicationDataReader dataReader = new PushLocalDataReader(
                mRepId,
                (mBrInfo == null) ? null : mBrInfo.Name,
                mLocalCallContext,
                decryptor,
                encryptor,
                fileRevs);

            List<RevisionInfo> srcRevs = new List<RevisionInfo>();
            foreach (RevisionInfo srcRevInfo in fileRevs)
                srcRevs.Add(srcRevInfo);

            IntroduceData(srcRevs, dataReader, dataWriter);
        }

        /// <summary>
        /// Status becomes DataWritten only if the remote Finish call returns without throwing. The
        /// local context is restored either way.
        /// </summary>
        void Finish(IReplicationHandler replicationHandler)
        {
            mRemoteCallContext.Set();
            try
            {
                replicationHandler.Finish(mTrId);
                SetFinishedStatus();
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// Reports the metadata totals kept by PushMetadata with progress reset to 0, which makes
        /// SetFinishedStatus depend on PushMetadata having run first.
        /// </summary>
        void SetFinishedStatus()
        {
            ReplicationStatus status = new ReplicationStatus();
            status.Status = EnumReplicationStatus.DataWritten;
            status.Info = mPushMetadataInfo;
            status.Progress = 0;
            SetStatus(status);
        }

        /// <summary>
        /// Returns the status of the local replicator created in FetchPackage, so it reflects
        /// package building rather than the destination's progress.
        /// </summary>
        protected override ReplicationStatus GetRemoteOpStatus()
        {
            return mReplicator.GetStatus();
        }

        /// <summary>
        /// Cancels the remote transaction. Nothing is sent without a handler or when the operation
        /// uses the implicit transaction.
        /// </summary>
        protected override void DoCancel(IReplicationHandler replicationHandler)
        {
            // The suffix is empty for a real handler and "**NULL**" when none was given, so the
            // log line shows why no cancel was sent.
            mLog.InfoFormat("RemotePush performing cancel to the remote replicationHandler{0}",
                (replicationHandler != null) ? "" : "**NULL**");

            if (replicationHandler == null)
                return;

            if (mTrId == Constants.IMPLICIT_TRANSACTION)
                return;

            mRemoteCallContext.Set();
            try
            {
                replicationHandler.Cancel(mTrId);
            }
            catch (CmException ex)
            {
                // ORPHAN_TRANSACTION is logged and swallowed; any other CmException is rethrown
                // after the local context is restored.
                if (ex.KeyMessage != "ORPHAN_TRANSACTION")
                    throw;
                mLog.InfoFormat("Got an exception doing the remote cancel. " +
                    "Most likely the remote transaction was not even started when the operation was cancelled. " +
                    "Will ignore. {0}",
                    ex.Message);
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }
   
        /// <summary>
        /// Returns the local path of the built package, or null if canceled before it is built.
        /// DoExecute checks IsCanceled right after, so a null is not pushed.
        /// </summary>
        string GetReplicationPackage(IReplicationHandler replicationHandler)
        {
            ReplicationStatus status = new ReplicationStatus();
            status.Status = EnumReplicationStatus.CalculatingInitialChangeset;
            SetStatus(status);
   
            ReplicationParameters replicationParams = GetReplicationParameters(replicationHandler);

            if (IsCanceled())
                return null;
   
            return FetchPackage(replicationParams);
        }
           
        /// <summary>
        /// A clone uses clone parameters. A branch push compares the local branch's changesets and
        /// merge links with the destination's to find the missing changesets. Push restrictions are
        /// checked only when conflict checking is on. The branch's parent changeset on the source
        /// then feeds CalculateParentChangesetId through the parameter overload.
        /// </summary>
        ReplicationParameters GetReplicationParameters(
            IReplicationHandler replicationHandler)
        {
            if (IsCloneOperation())
                return GetCloneReplicationParameters();
   
            ReplicatedBranchChangesets dstChangesets = GetRemoteCsets(
                replicationHandler, mRemoteRepInfo, mBrInfo.GUID);

            if (IsCanceled())
                return null;

            // Returns null when canceled; the following IsCanceled check returns before it is
            // used.
            PackageChangesetsCalculator pkgChangesetCalculator =
                BuildPackageChangesetCalculator(mBrInfo.GUID, dstChangesets);

            if (IsCanceled())
                return null;
   
            MissingReplicationChangesets missingReplChangesets =
                pkgChangesetCalculator.CalculateMissingChangesets();

            if(mbCheckConflicts)
            {
                // Reads the branch head from mRepId, the source repository, by the branch's id.
                BranchInfo dstBrInfo = DataQueryFactory.Get().GetBranchInfo(mRepId, mBrInfo.Id);

                pkgChangesetCalculator.CheckPushRestrictions(
                    mBrInfo.Name,
                    dstBrInfo.Changeset);
            }

            ReplicatedChangesetInfo parentOnSrcRepResult =
                DataQueryFactory.Get().GetParentChangesetForBranch(mRepId, mBrInfo.GUID);
   
            return GetReplicationParameters(
                replicationHandler,
                parentOnSrcRepResult,
                missingReplChangesets);
        }
   
        /// <summary>
        /// A null branch is the marker for cloning the whole repository.
        /// </summary>
        bool IsCloneOperation()
        {
            return mBrInfo == null;
        }
   
        /// <summary>
        /// Merge links are read only when conflict checking is on; otherwise null is passed for the
        /// source side.
        /// </summary>
        PackageChangesetsCalculator BuildPackageChangesetCalculator(
            Guid brGuid, ReplicatedBranchChangesets dstChangesets)
        {
            ReplicatedChangesetInfo[] sourceChangesets = GetChangesetsOnBranch(mRepId, brGuid);

            if (IsCanceled())
                return null;
   
            MergeLink[] sourceMergeLinks = null;
   
            if (mbCheckConflicts)
                sourceMergeLinks = GetMergeLinksOnBranch(mRepId, brGuid);

            if (IsCanceled())
                return null;
   
            return new PackageChangesetsCalculator(
                sourceChangesets,
                dstChangesets.ChangesetsOnBranch,
                sourceMergeLinks,
                dstChangesets.MergeLinks);
        }
   
        /// <summary>
        /// Builds a Cloner for a clone or a Replicator for a branch push under the current user's
        /// name, creates the package file and returns its path. mReplicator is kept for
        /// GetRemoteOpStatus.
        /// </summary>
        string FetchPackage(ReplicationParameters replicationParams)
        {
            IRepositoryHandler repHandler =
                (IRepositoryHandler)ServiceGarage.Get().FindService("RepositoryHandler");
   
            RepositoryInfo repInfo = repHandler.GetRepositoryInfo(mRepId);
   
            if (mBrInfo == null)
            {
                mReplicator = Cloner.Build(repInfo, SecurityFactory.GetNameFromSeid(), replicationParams);
            }
            else
            {
                mReplicator = Replicator.Build(repInfo,
                    mBrInfo.Id,
                    SecurityFactory.GetNameFromSeid(),
                    replicationParams);
            }
   
            SetStatus(null);
   
            mReplicator.CreatePackage();
            return mReplicator.GetPackageFile();
        }

        /// <summary>
        /// Returns the parent's changeset id only when the destination already holds that changeset
        /// complete; otherwise -1. For example, a parent with GUID g and id 42 gives 42 if the
        /// destination resolves g with bIsComplete true, and gives -1 if it is missing or
        /// incomplete.
        /// </summary>
        protected override long CalculateParentChangesetId(
            IReplicationHandler replicationHandler,
            ReplicatedChangesetInfo srcParentChangeset)
        {
            if (srcParentChangeset == null)
                return -1;

            ReplicatedChangesetInfo resolvedDstRepCset = null;
            // The lookup runs outside the push transaction. Afterwards the remote context returns
            // to mTrId and the local context is restored.
            mRemoteCallContext.Set(Constants.IMPLICIT_TRANSACTION);
            try
            {
                resolvedDstRepCset = replicationHandler.ResolveChangeset(
                    mRemoteRepInfo.Id, srcParentChangeset.GUID);
            }
            finally
            {
                mRemoteCallContext.Set(mTrId);
                mLocalCallContext.Set();
            }

            if (resolvedDstRepCset == null)
                return -1;

            if (!resolvedDstRepCset.bIsComplete)
                return -1;

            return srcParentChangeset.ChangesetId;
        }
   
        /// <summary>
        /// Starts the remote import, then polls its status every 100 ms until it finishes, fails or
        /// is canceled. Each polled status is published locally.
        /// </summary>
        bool PushMetadata(IReplicationHandler replicationHandler, string packageFile)
        {
            TimeSpan timespan = GetPushTimeSpan();
   
            mRemoteCallContext.Set(mTrId);
            try
            {
                StartImportPackage(replicationHandler, packageFile, timespan);
                
                bool bFinished = false;

                ReplicationStatus Status = GetReplicationStatus(mTrId, replicationHandler);
                SetStatus(Status);

                while (!IsCanceled() && !bFinished)
                {
                    Thread.Sleep(100);

                    Status = GetReplicationStatus(mTrId, replicationHandler);
                    SetStatus(Status);

                    // PushingFinished and OperationFinished both end the loop.
                    bFinished = Status.Status == EnumReplicationStatus.PushingFinished
                        || Status.Status == EnumReplicationStatus.OperationFinished;

                    if (Status.Status == EnumReplicationStatus.Error ||
                        Status.Status == EnumReplicationStatus.OperationAbandoned)
                    {
                        SetStatus(Status);
                        return false;
                    }
                }

                // A cancel also leaves the loop and returns true; DoExecute's next IsCanceled
                // check stops the run.
                mPushMetadataInfo = Status.Info;
                return true;
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// The time span is the negated clock offset from GetPushTimeSpan, passed in ticks to
        /// ImportPackage.
        /// </summary>
        void StartImportPackage(IReplicationHandler replicationHandler, string packageFile, TimeSpan timespan)
        {
            //PushPackage is splitted in several parts, in order to be able to report
            //progress to the user through the remote push getStatus, otherwise blocked
            //while the remote site invokes PushPackage
            replicationHandler.StartImportPackage(mRemoteRepInfo.Id);

            mRemoteCallContext.Save();

            PackageIO.UploadRemotePackage(
                mTrId, 
                replicationHandler, 
                packageFile, -1, true,
                UploadRemotePackageProgressDelegate);

            replicationHandler.ImportPackage(
                mRemoteRepInfo.Id, mTranslationMode, mTranslationTable, timespan.Ticks);
        }

        /// <summary>
        /// Progress carries the uploaded bytes and CreatedACLs carries the total, so the existing
        /// status fields show upload progress. Info is created on first use so the write cannot hit
        /// null.
        /// </summary>
        void UploadRemotePackageProgressDelegate(long uploadedBytes, long totalBytes)
        {
            ReplicationStatus status = GetStatus();
            status.Progress = uploadedBytes;
            if (status.Info == null)
            {
                status.Info = new ReplicatedDataInfo();
            }

            // we put fake values to tell the estimated size to the
            // user without touching the status reporting UI
            status.Info.CreatedACLs = totalBytes;
            status.Info.CreatedAttributeReals = 101L;
            SetStatus(status);
        }

        /// <summary>
        /// Returns null when the destination reports no list, which IntroduceDataOnStandard treats
        /// as nothing to send.
        /// </summary>
        List<RevisionInfo> GetFileRevs(IReplicationHandler replicationHandler)
        {
            mRemoteCallContext.Set();
            try
            {
                IList fileRevs = replicationHandler.GetPushedFileRevisions(mTrId);

                if (fileRevs == null)
                    return null;
   
                List<RevisionInfo> srcRevs = new List<RevisionInfo>(fileRevs.Count);
                foreach (RevisionInfo srcRevInfo in fileRevs)
                    srcRevs.Add(srcRevInfo);
    
                return srcRevs;
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// Returns null when either the response or its list is missing; IntroduceDataOnCloud
        /// treats that like an empty list.
        /// </summary>
        IList<PushedFile> GetPushedFileRevisions(IReplicationHandler replicationHandler)
        {
            mRemoteCallContext.Set();
            try
            {
                var data = replicationHandler.GetPushedFiles(mTrId);
                return data == null ? null : data.Data;
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// Negates the measured offset to the remote server, for example an offset of +5 s becomes
        /// -5 s.
        /// </summary>
        TimeSpan GetPushTimeSpan()
        {
            return CalculateServersTimeOffset(mRemoteRepInfo.Server).Negate();
        }

        /// <summary>
        /// Null means a whole-repository clone instead of a branch push.
        /// </summary>
        BranchInfo mBrInfo;
        RepId mRepId;
        bool mbCheckConflicts;
        EnumReplicationSEIDTranslationMode mTranslationMode;
        SEIDTranslationTable mTranslationTable;
        /// <summary>
        /// Set by FetchPackage and read by GetRemoteOpStatus.
        /// </summary>
        IReplicator mReplicator;
        /// <summary>
        /// Filled by PushMetadata from the last polled remote status and reported by
        /// SetFinishedStatus.
        /// </summary>
        ReplicatedDataInfo mPushMetadataInfo;
        Credentials mDstAuth;
    }
}
