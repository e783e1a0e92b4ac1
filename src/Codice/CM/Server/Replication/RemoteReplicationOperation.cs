/*
 * Runs a replication operation against a remote repository server and provides the shared helpers
 * that concrete operations use from their DoExecute and DoCancel overrides. Execute runs the
 * subclass work and then marks the operation finished. Cancel sets a shared CancelToken, which the
 * data transfer polls, and then lets the subclass cancel on the remote side. Calls to the remote
 * server are wrapped by switching in mRemoteCallContext and switching back to the local call
 * context afterwards. The helpers cover branch changeset queries, sync-mapping checks, cloud
 * storage and encryption, server clock offsets, and long transaction keep-alive timeouts on both
 * servers.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Sync;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Replication.Data;
using Codice.CM.Server.Replication.TransferData;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using PlasticPipe.Client;
using PlasticPipe;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// One-way cancellation flag shared by the operation and the transfer callbacks. Once Cancel
    /// has been called, IsCanceled stays true, and the lock makes the flag visible across worker
    /// threads.
    /// </summary>
    public class CancelToken
    {
        internal bool IsCanceled()
        {
            lock(mSyncLock)
            {
                return mbIsCancelled;
            }
        }

        internal void Cancel()
        {
            lock(mSyncLock)
            {
                mbIsCancelled = true;
            }
        }

        object mSyncLock = new object();
        bool mbIsCancelled = false;
    }

    public abstract class RemoteReplicationOperation : ReplicationOperation, ILocalChangesetsProvider
    {
        internal static class BlobWorkers
        {
            /// <summary>
            /// Counts the non-null revisions by size and picks a worker count from them. A nonzero
            /// defaultBlobWorkers overrides the size-based choice, so a value of zero means the
            /// count is derived from the revisions.
            /// </summary>
            internal static int GetNumberOfBlobWorkers(
                IList<RevisionInfo> revs, int defaultBlobWorkers)
            {
                Utils.RevisionsBySize revsBySize = new Utils.RevisionsBySize();

                foreach (RevisionInfo rev in revs)
                {
                    if (rev == null)
                        continue;

                    revsBySize.TrackFile(rev.Size);
                }

                mLog.DebugFormat(
                    "Going to replicate {0} small revs and {1} big revs. Total size (uncompressed): {2} bytes.",
                    revsBySize.SmallRevsCount, revsBySize.BigRevsCount, revsBySize.TotalSize);

                int blobWorkers = defaultBlobWorkers != 0 ? 
                    defaultBlobWorkers : GetWorkersFromSmallFiles(revsBySize);

                mLog.DebugFormat("Going to use {0} threads to transfer data from/to the cloud", blobWorkers);

                return blobWorkers;
            }

            /// <summary>
            /// The thresholds are checked in order, so the small-revision count decides first:
            /// 60000 small revisions give 40 workers and 30000 give 25. The total only matters with
            /// at most 20000 small revisions: 10 revisions give 10/2+1 = 6 workers, zero revisions
            /// give 1, and 15 or more give 15.
            /// </summary>
            static int GetWorkersFromSmallFiles(Utils.RevisionsBySize revsBySize)
            {
                if (revsBySize.SmallRevsCount > 50000)
                    return 40;

                if (revsBySize.SmallRevsCount > 20000)
                    return 25;

                if (revsBySize.TotalRevsCount < 15)
                    return (revsBySize.TotalRevsCount / 2) + 1;

                return 15;
            }
        }

        protected RemoteReplicationOperation()
        {
        }

        /// <summary>
        /// Holds the previous keep-alive timeouts returned by the remote and local servers, so
        /// RestoreTransactionKeepAlive can put them back. A value of -1 in either field means
        /// setting that timeout failed.
        /// </summary>
        protected class TransactionTimeOut
        {
            internal int Local;
            internal int Remote;

            public TransactionTimeOut()
            {
            }
        }

        protected abstract void DoExecute();
        protected abstract void DoCancel(IReplicationHandler replicationHandler);
        protected abstract long CalculateParentChangesetId(
            IReplicationHandler replicationHandler,
            ReplicatedChangesetInfo srcParentChangeset);

        /// <summary>
        /// Transfer callback that adds size bytes to the running total, and only while the status
        /// is IntroducingData. Progress is an integer percent: 50 MB written of 200 MB gives 25,
        /// and a zero total gives 0 instead of dividing by zero. The log line is written outside
        /// the lock in whole megabytes, so anything under 1 MB shows as 0.
        /// </summary>
        void UpdateSaveDataStatus(long size, long totalRevsSize)
        {
            long written = 0;
            long total = 0;
            lock (mLock)
            {
                if (mStatus.Status != EnumReplicationStatus.IntroducingData)
                    return;

                mSizeRevsWritten += size;

                if (totalRevsSize == 0)
                    mStatus.Progress = 0;
                else
                    mStatus.Progress = (int)(mSizeRevsWritten * 100 / totalRevsSize);

                written = mSizeRevsWritten;
                total = totalRevsSize;

                if (mStatus.Info == null)
                    mStatus.Info = new ReplicatedDataInfo();

                mStatus.Info.CreatedACLs = mSizeRevsWritten;
                mStatus.Info.CreatedAttributeReals = totalRevsSize;
            }

            mLog.DebugFormat("Replication written {0} Mb of {1} Mb total",
                written / 1024 / 1024, total / 1024 / 1024);
        }

        protected bool IsCanceled()
        {
            return mCancelToken.IsCanceled();
        }

        /// <summary>
        /// SetAsFinished runs only when DoExecute returns normally; an exception from DoExecute
        /// propagates without it.
        /// </summary>
        internal override void Execute()
        {
            DoExecute();
            SetAsFinished();
        }

        /// <summary>
        /// The token is set before DoCancel so that the transfer, which polls IsCanceled, stops
        /// moving data while the subclass cancels on the remote server.
        /// </summary>
        internal override void Cancel()
        {
            mCancelToken.Cancel();
            DoCancel(GetRemoteReplicationHandler());
        }

        /// <summary>
        /// Subclasses supply the status through GetRemoteOpStatus, always read under mLock, which
        /// is the same lock UpdateSaveDataStatus uses for progress. The base implementation returns
        /// null.
        /// </summary>
        protected override ReplicationStatus DoGetStatus()
        {
            lock (mLock)
            {
                return GetRemoteOpStatus();
            }
        }

        protected virtual ReplicationStatus GetRemoteOpStatus()
        {
            return null;
        }

        public ReplicatedChangesetInfo[] GetChangesetsOnBranch(
            RepId repId, Guid brGuid)
        {
            return Codice.CM.Data.DataQueryFactory.Get().GetReplicatedChangesetsOnBranch(
                repId, brGuid);
        }

        public MergeLink[] GetMergeLinksOnBranch(
            RepId repId, Guid brGuid)
        {
            return Codice.CM.Data.DataQueryFactory.Get().GetMergeLinksOnBranch(
                repId, brGuid);
        }

        /// <summary>
        /// Asks the remote info handler for the cloud storage SAS configuration of mRemoteRepInfo
        /// under an implicit transaction, then switches back to the local call context even if the
        /// call throws.
        /// </summary>
        CloudStorageSasConfiguration GetRemoteStorageConfiguration(
            CloudStorageAccessModes accessMode)
        { 
            IInfoHandler remoteInfoHandler = GetRemoteInfoHandler(mRemoteRepInfo.Server);

            mRemoteCallContext.Set();
            try
            {
                mRemoteCallContext.Set(Constants.IMPLICIT_TRANSACTION);
                return remoteInfoHandler.GetCloudStorageSasConfiguration(mRemoteRepInfo.Id, accessMode);
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// Returns without error unless both repositories carry a sync mapping and those mappings
        /// name different repository GUIDs. The exception lists the remote mapping's spec and URL
        /// first when bFetch is true, and the local mapping first otherwise.
        /// </summary>
        protected void CheckSyncCompatibility(
            IReplicationHandler replicationHandler,
            RepId localRepId,
            RepositoryInfo remoteRepInfo,
            bool bFetch)
        {
            SyncRepositoryMapping localMapping = GetLocalSyncMapping(localRepId);

            if (localMapping == null)
                return;

            SyncRepositoryMapping remoteMapping = GetRemoteSyncMapping(
                replicationHandler,
                remoteRepInfo);

            if (remoteMapping == null)
                return;

            if (localMapping.RepositoryGuid == remoteMapping.RepositoryGuid)
                return;

            if (bFetch)
                throw new CmException(
                    "SYNC_REPLICA_DIFFERENT_SOURCES",
                    remoteMapping.RepSpec,
                    remoteMapping.Url,
                    localMapping.RepSpec,
                    localMapping.Url);

            throw new CmException(
                "SYNC_REPLICA_DIFFERENT_SOURCES",
                localMapping.RepSpec,
                localMapping.Url,
                remoteMapping.RepSpec,
                remoteMapping.Url);
        }

        /// <summary>
        /// For a version 1 cloud region, the URL is replaced by the cloud role URL from
        /// GetCloudRoleUrl. In every other case, including when no region was resolved, the given
        /// URL is used as is.
        /// </summary>
        protected object GetRemoteService(string serverUrl, Type type, string serviceName)
        {
            PlasticServer serverInfo = 
                ServiceLocator.GetBuildPlasticServer().FromString(serverUrl);

            if (mCloudOrganizationRegion != null &&
                mCloudOrganizationRegion.Version == 1)
                serverInfo = ServiceLocator.GetBuildPlasticServer().
                    FromString(GetCloudRoleUrl(serverInfo));

            return ServiceLocator.GetRemoteService(serverInfo, type, serviceName);
        }

        /// <summary>
        /// The role URL is fetched once per operation and cached in mCloudRoleUrl, so later calls
        /// return it whatever server they pass. The call runs in the remote context and then
        /// restores the exact call context that was current on entry, not mLocalCallContext.
        /// </summary>
        string GetCloudRoleUrl(PlasticServer server)
        {
            if (mCloudRoleUrl != null)
                return mCloudRoleUrl;

            CmCallContext callContext = CmCallContext.Current.Get();

            mRemoteCallContext.Set();
            try
            {
                IInfoHandler infoHandler = ServiceLocator.GetRemoteService(
                    server, typeof(IInfoHandler), "InfoHandler") as IInfoHandler;

                // Appends the organization of the requested server to the role URL that the remote
                // server reports.
                mCloudRoleUrl = Common.ServerOrganizationParser.AddOrganizationToServer(
                    infoHandler.GetCloudRoleUrl(), server.Organization);

                return mCloudRoleUrl;
            }
            finally
            {
                CmCallContext.Current.Set(callContext);
            }
        }

        /// <summary>
        /// The changeset query runs under an implicit transaction, after which the remote context
        /// is moved back to the operation's transaction mTrId. The finally block saves the remote
        /// context and restores the local one whether or not the query throws.
        /// </summary>
        protected ReplicatedBranchChangesets GetRemoteCsets(
            IReplicationHandler replicationHandler,
            RepositoryInfo repInfo,
            Guid brId)
        {
            try
            {
                mRemoteCallContext.Set(Constants.IMPLICIT_TRANSACTION);

                int iTime = Environment.TickCount;
                ReplicatedBranchChangesets csets = replicationHandler.GetChangesetsOnBranch(
                    repInfo.Id, brId);
                // The logged count is 0 when the branch has no changesets array.
                mLog.DebugFormat("GetRemoteCsets {0} ms. BrId {1}. cset count {2}",
                    Environment.TickCount - iTime, brId, csets.ChangesetsOnBranch == null ? 0 : 
                    csets.ChangesetsOnBranch.Length);

                mRemoteCallContext.Set(mTrId);

                return csets;
            }
            finally
            {
                mRemoteCallContext.Save();
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// Hands the revisions to Transfer.Run together with this operation's callbacks: the status
        /// and error setters, IsCanceled for polling, and UpdateSaveDataStatus for progress. The
        /// thread count comes from the server configuration.
        /// </summary>
        protected void IntroduceData(
            List<RevisionInfo> fileRevs,
            IReplicationDataReader reader,
            IReplicationDataWriter writer)
        {
            Transfer.Run(
                fileRevs,
                reader,
                writer,
                SetStatus,
                IsCanceled,
                UpdateSaveDataStatus,
                SetErrorStatus,
                ServerConf.Get().GetReplicaDataTransferThreads());
        }

        /// <summary>
        /// Clone parameters carry only the ACL flag; no base, start or missing changesets are set.
        /// </summary>
        protected ReplicationParameters GetCloneReplicationParameters()
        {
            ReplicationParameters replParams = new ReplicationParameters();
            replParams.FetchAcls = mbFetchACLs;
            replParams.CreatePackage = false;
            return replParams;
        }

        /// <summary>
        /// When the remote side reports an initial common changeset, both the base and the start
        /// changeset are that id. Otherwise the base comes from the subclass's
        /// CalculateParentChangesetId and the start is -1.
        /// </summary>
        protected ReplicationParameters GetReplicationParameters(
            IReplicationHandler replicationHandler,
            ReplicatedChangesetInfo parentChangeset,
            MissingReplicationChangesets missingChangesets)
        {
            ReplicationParameters replParams = new ReplicationParameters();
            replParams.FetchAcls = mbFetchACLs;
            replParams.CreatePackage = false;
            replParams.MissingCs = missingChangesets.MissingChangesets;

            if (missingChangesets.InitialCommonChangeset != null)
            {
                replParams.BaseChangeset = missingChangesets.InitialCommonChangeset.ChangesetId;
                replParams.StartChangeset = replParams.BaseChangeset;
            }
            else 
            {
                replParams.BaseChangeset =
                    CalculateParentChangesetId(replicationHandler, parentChangeset);
                replParams.StartChangeset = -1;
            }

            return replParams;
        }

        /// <summary>
        /// Returns zero for the same server and for offsets under MIN_SECS_TO_SYNC seconds in
        /// either direction. For example, 45 or -45 seconds give zero, while 90 seconds is returned
        /// unchanged.
        /// </summary>
        protected TimeSpan CalculateServersTimeOffset(string server)
        {
            if (ServerSettings.Get().IsSameServer(server))
                return TimeSpan.Zero;

            IInfoHandler remoteInfoHandler = GetRemoteInfoHandler(server);

            TimeSpan servTimeSpan;
            mRemoteCallContext.Set();
            try
            {
                servTimeSpan = ServerTimeSpanCalculator.CalculateSpan(remoteInfoHandler);
            }
            finally
            {
                mLocalCallContext.Set();
            }

            if (Math.Abs(servTimeSpan.TotalSeconds) < MIN_SECS_TO_SYNC)
                return TimeSpan.Zero;

            return servTimeSpan;
        }

        protected ReplicationStatus GetReplicationStatus(
            Guid trId,
            IReplicationHandler replHandler)
        {
            return replHandler.GetStatus(trId, ReplicationStatus.RequestSource.Server);
        }

        /// <summary>
        /// Sets the remote keep-alive before the local one. Each setter returns the previous
        /// timeout, or -1 on failure, and the result must later be passed to
        /// RestoreTransactionKeepAlive.
        /// </summary>
        protected TransactionTimeOut SetLongTransactionKeepAlive(
            IReplicationHandler replicationHandler)
        {
            TransactionTimeOut tsRemote = new TransactionTimeOut();

            tsRemote.Remote = SetRemoteLongTransactionKeepAlive(
                replicationHandler);

            tsRemote.Local = SetLocalLongTransactionKeepAlive();
            return tsRemote;
        }

        protected IInfoHandler GetRemoteInfoHandler(string server)
        {
            return (IInfoHandler)GetRemoteService(
                server, typeof(IInfoHandler), "InfoHandler");
        }

        /// <summary>
        /// The remote timeout is restored only if setting it succeeded. The local one is restored
        /// with whatever value was saved, including -1.
        /// </summary>
        protected void RestoreTransactionKeepAlive(
            IReplicationHandler replicationHandler,
            TransactionTimeOut originalTrTimeOut)
        {
            if (originalTrTimeOut.Remote != -1)
                RestoreRemoteTransactionKeepAlive(replicationHandler, originalTrTimeOut.Remote);

            RestoreLocalTransactionKeepAlive(originalTrTimeOut.Local);
        }

        /// <summary>
        /// Failures are logged and reported as -1 rather than thrown, so replication continues
        /// without the longer timeout. The local call context is restored in every case.
        /// </summary>
        protected int SetRemoteLongTransactionKeepAlive(
            IReplicationHandler replicationHandler)
        {
            try
            {
                mRemoteCallContext.Set(mTrId);
                int previous = replicationHandler.KeepTransactionAlive();

                mLog.DebugFormat("Long transaction keep alive has been set on remote repository {0}@{1}.",
                    mRemoteRepInfo.Name, mRemoteRepInfo.Server);

                return previous;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Long transaction keep alive cannot be set on remote repository." +
                "Error: {0} {1} StackTrace:{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                return -1;
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// Errors while restoring the remote timeout are logged and swallowed, and the local call
        /// context is restored afterwards.
        /// </summary>
        void RestoreRemoteTransactionKeepAlive(
            IReplicationHandler replicationHandler,
            int originalTrTimeOut)
        {
            try
            {
                mRemoteCallContext.Set(mTrId);
                replicationHandler.RestoreTransactionAlive(originalTrTimeOut);

                mLog.DebugFormat("Transaction keep alive has been restored on remote repository {0}@{1}.",
                    mRemoteRepInfo.Name, mRemoteRepInfo.Server);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Long transaction keep alive be restored on remote repository." +
                "Error: {0} {1} StackTrace:{2}", ex.Message, Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        protected IReplicationHandler GetRemoteReplicationHandler()
        {
            return (IReplicationHandler)GetRemoteService(mRemoteRepInfo.Server,
                typeof(IReplicationHandler), "ReplicationHandler");
        }

        /// <summary>
        /// Runs in the local context; a failure is logged and returns -1, the same as the remote
        /// setter.
        /// </summary>
        protected int SetLocalLongTransactionKeepAlive()
        {
            try
            {
                mLocalCallContext.Set();
                return Codice.CM.Data.DataManagerFactory.Get().SetLongTransactionKeepAlive();
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Long transaction keep alive can be set. Error: {0} {1} StackTrace:{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return -1;
            }
        }

        /// <summary>
        /// The outputs start as null or false and stay that way for non-cloud servers. A cloud
        /// organization whose region cannot be resolved raises
        /// CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION. Encryption comes from the region, except for
        /// version 1 regions, where the SAS configuration fetched for mRemoteRepInfo decides it and
        /// a null configuration means no encryption.
        /// </summary>
        protected void CalculateCloudStorageAndEncryption(
            string remoteServerUrl,
            SEID remoteUser,
            CloudStorageAccessModes cloud1StorageAccessMode,
            out CloudOrganizationRegion cloudOrganizationRegion,
            out bool bIsEncryptionNeeded,
            out CloudStorageSasConfiguration storageConfiguration) 
        {
            cloudOrganizationRegion = null;
            bIsEncryptionNeeded = false;
            storageConfiguration = null;

            PlasticServer serverInfo = 
                ServiceLocator.GetBuildPlasticServer().FromString(remoteServerUrl);

            if (!serverInfo.IsCloud)
                return;

            if (!ServiceLocator.TryGetOrganizationRegion(serverInfo, remoteUser, out cloudOrganizationRegion))
                throw new CmException(
                     "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                     serverInfo.Organization, cloudOrganizationRegion.Error.Message);

            bIsEncryptionNeeded = cloudOrganizationRegion.IsEncrypted;

            if (cloudOrganizationRegion.Version != 1)
                return;

            storageConfiguration = GetRemoteStorageConfiguration(
                cloud1StorageAccessMode);

            bIsEncryptionNeeded = storageConfiguration != null &&
                                  storageConfiguration.IsEncrytionNeeded;
        }

        void RestoreLocalTransactionKeepAlive(int originalTrTimeOut)
        {
            try
            {
                mLocalCallContext.Set();
                Codice.CM.Data.DataManagerFactory.Get().RestoreTransactionKeepAlive(
                    originalTrTimeOut);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "Transaction keep alive can't be restored. Error: {0} {1} StackTrace:{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the git-repo-sync attribute applied to changeset 0 of the local repository.
        /// Returns null when the attribute is not defined or is not set on that changeset.
        /// </summary>
        SyncRepositoryMapping GetLocalSyncMapping(RepId repId)
        {
            AttributeInfo path_id = Codice.CM.Data.DataQueryFactory.Get().
                GetAttributeInfo(repId, "git-repo-sync");

            if (path_id == null)
                return null;

            ChangesetInfo csPath = Codice.CM.Data.DataQueryFactory.Get().
                FindChangesetByNumber(repId, 0);

            AttributeRealizationInfo attrInfo = Codice.CM.Data.DataQueryFactory.Get().
                FindAttributeRealizationForObject(repId, path_id.Id, csPath.Id);

            if (attrInfo == null)
                return null;

            return SyncAttributeParser.Parse(attrInfo.Value);
        }

        /// <summary>
        /// Remote counterpart of GetLocalSyncMapping. It resolves changeset zero by its internal
        /// GUID, asks for the attribute realizations of that single object and takes the first
        /// entry, which yields null if that entry is not an AttributeRealizationInfo.
        /// </summary>
        SyncRepositoryMapping GetRemoteSyncMapping(
            IReplicationHandler replicationHandler,
            RepositoryInfo repInfo)
        {
            IAttributeHandler remoteAttrHandler = (IAttributeHandler)
                ServiceLocator.GetServiceLocallyOrRemotely(
                    repInfo.Server,
                    typeof(IAttributeHandler),
                    "AttributeHandler",
                    null);

            mRemoteCallContext.Set();
            try
            {
                mRemoteCallContext.Set(Codice.CM.Common.Constants.IMPLICIT_TRANSACTION);

                AttributeInfo attrInfo = remoteAttrHandler.
                    GetAttributeInfoByName(repInfo.Id, "git-repo-sync");

                if (attrInfo == null)
                    return null;

                long csetZeroId = replicationHandler.GetObjectId(
                    repInfo.Id, InternalGuids.ChangesetZero);

                AttributeRealizationInfo syncAttribute = remoteAttrHandler.
                    GetAttributeRealizationForObjects(repInfo.Id,
                        new List<long>() { csetZeroId })[0] as AttributeRealizationInfo;

                if (syncAttribute == null)
                    return null;

                return SyncAttributeParser.Parse(syncAttribute.Value);
            }
            finally
            {
                mLocalCallContext.Set();
            }
        }

        /// <summary>
        /// One token serves the whole operation and is shared by Cancel, IsCanceled and the
        /// transfer callbacks.
        /// </summary>
        protected CancelToken mCancelToken = new CancelToken();

        /// <summary>
        /// Call context switched in around each call to the remote server; the helpers switch back
        /// to the local context afterwards.
        /// </summary>
        protected RemoteCallContext mRemoteCallContext;
        protected bool mbFetchACLs;
        protected RepositoryInfo mRemoteRepInfo;
        /// <summary>
        /// Transaction id set on the remote call context for keep-alive calls and after branch
        /// queries.
        /// </summary>
        protected Guid mTrId;

        static protected readonly ILog mLog = LogManager.GetLogger("Replication");

        /// <summary>
        /// Cloud role URL cached by GetCloudRoleUrl for the lifetime of the operation.
        /// </summary>
        string mCloudRoleUrl = null;

        /// <summary>
        /// Bytes written so far, changed only under mLock by UpdateSaveDataStatus.
        /// </summary>
        long mSizeRevsWritten = 0;

        /// <summary>
        /// When its Version is 1, GetRemoteService routes calls through the cloud role URL.
        /// </summary>
        protected CloudOrganizationRegion mCloudOrganizationRegion;

        /// <summary>
        /// Clock offsets smaller than this many seconds are treated as zero.
        /// </summary>
        const int MIN_SECS_TO_SYNC = 60;
    }
}
