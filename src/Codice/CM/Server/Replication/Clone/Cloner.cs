/*
 * Builds a replication package for a whole repository by running a fixed sequence of fetch steps
 * into one PackageWriter. Changesets come first, because they fill the ChangesetTranslator that
 * later steps use, and the helper cloners all add to one shared ReplicatedObjects set. ACLs, SEIDs
 * and guids are gathered from that set at the end. Status and cancellation are guarded by locks so
 * other threads can poll, cancel and wait while CreatePackage runs. Once the package is written,
 * GetPackage serves it in segments.
 */
using System;
using System.Collections.Generic;
using System.Threading;


using Codice.CM.Common;
using Codice.CM.Common.Replication;
using System.Diagnostics;
using Codice.CM.Server.Serialization.Replication;

using Codice.CM.Data.Replication;
using Codice.CM.Data;

using Codice.LogWrapper;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    public class Cloner : IReplicator, ICancelableProcess, ITreeRevisionsReplicator
    {
        /// <summary>
        /// Takes the query objects from the factories. The ACL step and the package mode come from
        /// the replication parameters.
        /// </summary>
        public static Cloner Build(
            RepositoryInfo repInfo,
            INameFromSeid nameFromSeid,
            ReplicationParameters replicationParams)
        {
          return new Cloner(
              repInfo,
              nameFromSeid,
              RepositoryQueryFactory.Get(),
              ReplicatorQueryFactory.GetClonerQuery(),
              ReplicatorQueryFactory.GetChangesetTreeReplicator(),
              DataQueryFactory.GetAclQuery(),
              DataQueryFactory.GetSeidQuery(),
              replicationParams.FetchAcls,
              replicationParams.CreatePackage);
        }

        #pragma warning disable 618
        Cloner(
            RepositoryInfo repInfo,
            INameFromSeid nameFromSeid,
            IRepositoryQuery repositoryQuery,
            IClonerQuery clonerQuery,
            IBackendTreesFetcher csetProcessor,
            IAclQuery aclQuery,
            ISeidQuery seidQuery,
            bool bFetchAcls,
            bool bCreatePackage)
        {
            CmAssert.AssertIsNotNull(repInfo);

            mbFetchAcls = bFetchAcls;
            mNameFromSeid = nameFromSeid;

            mRepositoryQuery = repositoryQuery;
            mAclQuery = aclQuery;
            mSeidQuery = seidQuery;
            mClonerQuery = clonerQuery;
            mCsetProcessor = csetProcessor;

            // The writer is bound to the transaction that is current on the constructing thread.
            mPackageWriter = new PackageWriter(
                TransactionManager.Get().GetCurrentTransaction(),
                Replicator.GetReplicationSource(repInfo, bCreatePackage));

            mRepId = repInfo.Id;
        }

        /// <summary>
        /// This is only meaningful after GetPackage, which updates the flag through its ref
        /// argument.
        /// </summary>
        public bool IsLastSegment()
        {
            return mbIsLastSegment;
        }

        public ReplicationStatus GetStatus()
        {
            lock (mStatusLock)
            {
	            return mStatus;
            }
        }

        /// <summary>
        /// Sets the flag first, so Clone stops at its next check between steps. Setting the status
        /// resets progress to 0, and the writer is cancelled under the same lock.
        /// </summary>
        public void Cancel()
        {
            Log4NetThreadContext.Init();

            lock (mCancelLock)
            {
    	        mbIsCancelled = true;

                SetStatus(EnumReplicationStatus.OperationAbandoned);
                mPackageWriter.Cancel();
            }

            Log4NetThreadContext.Clean();
        }

        /// <summary>
        /// Returns at once if CreatePackage has already finished, because its pulse would otherwise
        /// be missed. If not, it blocks until that pulse or until MAX_WAIT_FOR_CANCEL ms (120000,
        /// two minutes) have passed.
        /// </summary>
        public void WaitForCancel()
        {
            lock (mWaitCancelLock)
            {
                if (mbIsFetchFinished)
                    return;

                Monitor.Wait(mWaitCancelLock, MAX_WAIT_FOR_CANCEL);
            }
        }

        /// <summary>
        /// On an exception the writer is cancelled and the exception rethrown. In every case the
        /// finally block marks the fetch finished and wakes WaitForCancel.
        /// </summary>
        public void CreatePackage()
        {
            mLog.Info("Starting to clone");

            Log4NetThreadContext.Init();

            try
            {
                int startTimeTotal = Environment.TickCount;

                Clone();

                mLog.InfoFormat(
                    "Time total clone {0} ms",
                    Environment.TickCount - startTimeTotal);
            }
            catch(Exception)
            {
                mPackageWriter.Cancel();

                throw;
            }
            finally
            {
                lock (mWaitCancelLock)
                {
                    mbIsFetchFinished = true;
                    Monitor.Pulse(mWaitCancelLock);
                }

                Log4NetThreadContext.Clean();
            }

            // A cancelled clone keeps the OperationAbandoned status set by Cancel, not
            // FetchingFinished.
            if (IsCanceled())
                return;

            mStatus.Info = mFinalStatusInfo;

            SetStatus(EnumReplicationStatus.FetchingFinished);
        }

        public string GetPackageFile()
        {
            return mPackageWriter.GetFile();
        }

        /// <summary>
        /// Reads size bytes from offset in the written file and sets mbIsLastSegment for
        /// IsLastSegment.
        /// </summary>
        public byte[] GetPackage(long offset, int size)
        {
            Log4NetThreadContext.Init();

            try
            {
                return FilePackageReader.Read(
                    mPackageWriter.GetFile(),
                    offset,
                    size,
                    ref mbIsLastSegment);
            }
            finally
            {
                Log4NetThreadContext.Clean();
            }
        }

        public void Dispose()
        {
            if (mPackageWriter == null)
                return;

            mPackageWriter.Dispose();
        }

        public bool IsCanceled()
        {
            lock (mCancelLock)
            {
                return mbIsCancelled;
            }
        }

        /// <summary>
        /// Changes only progress within the current status. NotifyNewReadTree calls it once for
        /// each tree read.
        /// </summary>
        public void SetStatus(long progress)
        {
            lock (mStatusLock)
            {
                mStatus.Progress = progress;
            }
        }

        public void NotifyNewReadTree()
        {
            mReadTrees ++;
            SetStatus(mReadTrees);
        }

        /// <summary>
        /// Called by the tree fetcher for each revision. The count becomes the tree-node total, and
        /// registering the ACL and owner ids brings them into the ACL and SEID steps.
        /// </summary>
        public void ProcessRevision(RevisionInfo revInfo)
        {
            mRevsCount ++;

            //Once the revision content is read, its guid will be registered as
            //a replica item if it exists.
            mReplicatedObjects.Add(new ReplicatedObjectInfoPusher()
            {
                ObjectId = revInfo.Id,
                aclId = revInfo.FIdAcl,
                seidId = revInfo.FIdOwner,
                bIsReference = false
            });
        }

        public void ProcessRevisionReference(long revId)
        {
        }

        /// <summary>
        /// Returns the live dictionary of the shared set, not a copy.
        /// </summary>
        public Dictionary<long, ReplicatedObjectInfoPusher> GetReplicatedRevisions()
        {
            return mReplicatedObjects.mReplicatedObjects;
        }

        /// <summary>
        /// Checks for cancellation after each step and returns before Close, so a cancelled package
        /// is never closed here. Only complete changesets have their trees fetched, but all
        /// changesets are serialized. SEIDs are fetched before ACLs because ResolveSeids needs
        /// them, and guids come last so every object recorded by earlier steps is covered.
        /// </summary>
        void Clone()
        {
            SetStatus(EnumReplicationStatus.FetchingChangeSets);
            List<ChangesetInfo> changesets = RetrieveChangesets();
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingRevisions);
            FetchRevisions(mRepId, ChangesetsCloner.GetCompleteChangesets(changesets));
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingBranches);
            FetchBranches(mRepId);
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingItems);
            FetchItems(mRepId);
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingLabels);
            FetchLabels(mRepId);
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingLinks);
            FetchLinks(mRepId);
            if (IsCanceled())
                return;

            // Parent ids are translated only now, just before the changesets are written, because
            // the translator was filled in the first step.
            ChangesetsCloner.ResolveParentChangesets(changesets, mCsetTranslator);

            SerializeChangesets(changesets);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingMoveRealizations);
            FetchMoveRealizations(mRepId);
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReviews);
            FetchReviews(mRepId);
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingAttributes);
            FetchAttributes(mRepId);
            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingSEIDs);
            List<ReplicatedSEID> seids = FetchSEIDs(mRepId);
            if (IsCanceled())
                return;

            if (mbFetchAcls)
            {
                SetStatus(EnumReplicationStatus.FetchingACLs);
                FetchAcls(mRepId, seids);
            }

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReferences);
            FetchReplicatedObjects(mRepId);

            if (IsCanceled())
                return;

            mPackageWriter.Close();
        }

        /// <summary>
        /// The revision count is only known after every tree is fetched. It is written after
        /// FetchChangesetTrees and pairs with the PushCountOffset made before it.
        /// </summary>
        void FetchRevisions(RepId repId, List<ChangesetInfo> changesets)
        {
            mLog.Info("Fetching revisions");

            mPackageWriter.WriteIndexEntry(ObjectIndex.TreeNodes);
            mPackageWriter.PushCountOffset();

            mCsetProcessor.FetchChangesetTrees(
                repId,
                changesets,
                this,
                mPackageWriter,
                -1);

            mPackageWriter.WriteCount(mRevsCount);

            mFinalStatusInfo.CreatedRevs = mRevsCount;
        }

        void FetchItems(RepId repId)
        {
            mLog.Info("Fetching items");
            ItemsCloner itemsGetter = new ItemsCloner(
                mClonerQuery, mReplicatedObjects, this);
            itemsGetter.FetchItems(repId, mPackageWriter, mFinalStatusInfo);
        }

        void FetchBranches(RepId repId)
        {
            mLog.Info("Fetching branch");
            BranchesCloner brGetter = new BranchesCloner(
                mClonerQuery, mReplicatedObjects, mCsetTranslator, this);

           brGetter.FetchBranches(repId, mPackageWriter, mFinalStatusInfo);
        }

        #pragma warning disable 618
        List<ChangesetInfo> RetrieveChangesets()
        {
            mLog.Debug("Fetching changesets");

            ChangesetsCloner csetGetter = new ChangesetsCloner(
                mClonerQuery, mReplicatedObjects, mCsetTranslator, this);

            List<ChangesetInfo> changesets = csetGetter.RetrieveChangesets(mRepId);
            return changesets;
        }

        void FetchReviews(RepId repId)
        {
            mLog.Debug("Fetching reviews");
            ReviewsCloner reviews = new ReviewsCloner(
                mClonerQuery, mReplicatedObjects, mCsetTranslator, this);

            reviews.FetchReviews(repId, mPackageWriter, mFinalStatusInfo);
        }

        void FetchAttributes(RepId repId)
        {
            mLog.Debug("Fetching attributes");
            AttributesCloner attributes = new AttributesCloner(
                mClonerQuery, mReplicatedObjects, this);

            attributes.FetchAttributes(repId, mPackageWriter, mFinalStatusInfo);
        }

        void FetchLabels(RepId repId)
        {
            mLog.Info("Fetching labels");
            LabelsCloner labelsGetter = new LabelsCloner(
                mClonerQuery, mReplicatedObjects, mCsetTranslator, this);

            labelsGetter.FetchLabels(repId, mPackageWriter, mFinalStatusInfo);
        }

        void FetchLinks(RepId repId)
        {
            mLog.Info("Fetching links");
            LinksCloner linksGetter = new LinksCloner(
                mClonerQuery, mReplicatedObjects, this);

            linksGetter.FetchLinks(repId, mPackageWriter, mFinalStatusInfo);
        }

        void FetchAcls(RepId repId, List<ReplicatedSEID> seids)
        {
            mLog.Debug("Fecthing acls");
            // AclIds holds whatever the earlier steps recorded in the shared set.
            List<Acl> acls = AclsRetriever.GetAcls(repId, mReplicatedObjects.AclIds, mAclQuery);

            AclsRetriever.ResolveSeids(acls, seids);
            mPackageWriter.SerializeACLs(acls);

            mFinalStatusInfo.CreatedACLs = acls.Count;
        }

        List<ReplicatedSEID> FetchSEIDs(RepId repId)
        {
            mLog.Debug("Fetching seids");
            List<ReplicatedSEID> seids =
                SeidsRetriever.RetrieveSEIDs(
                    repId,
                    mClonerQuery.GetSeidIdResolver(),
                    mRepositoryQuery,
                    mNameFromSeid,
                    mSeidQuery);

            mPackageWriter.SerializeSEIDs(seids);
            return seids;
        }

        void FetchMoveRealizations(RepId repId)
        {
            mLog.Debug("Fetching move realizations");
            MoveRealizationsCloner reals = new MoveRealizationsCloner(
                mClonerQuery, mReplicatedObjects, this);

            reals.FetchMoveRealizations(repId, mPackageWriter, mFinalStatusInfo);
        }

        /// <summary>
        /// Adds every guid of the repository to the set through RegisterReplicatedObjectIfNeeded,
        /// checks the guids, and then serializes the whole set.
        /// </summary>
        void FetchReplicatedObjects(RepId repId)
        {
            mLog.Debug("Fetching pending guids");

            Dictionary<Guid, long> guidTable =
                DataQueryFactory.Get().GetFullGuidTable(repId);

            foreach (KeyValuePair<Guid, long> kvp in guidTable)
                mReplicatedObjects.RegisterReplicatedObjectIfNeeded(repId, kvp.Value, kvp.Key);

            mReplicatedObjects.CheckGuidsIntegrity();

            mPackageWriter.SerializeReplicatedObjects(mReplicatedObjects.Objects);
        }

        /// <summary>
        /// Each new phase starts its progress at 0.
        /// </summary>
        void SetStatus(EnumReplicationStatus status)
        {
            lock (mStatusLock)
            {
                mStatus.Status = status;
                mStatus.Progress = 0;
            }
        }

        void SerializeChangesets(List<ChangesetInfo> changesets)
        {
            mPackageWriter.SerializeChangesets(changesets);
            mFinalStatusInfo.CreatedChangesets = changesets.Count;
        }

        /// <summary>
        /// This is a timeout in milliseconds for Monitor.Wait in WaitForCancel.
        /// </summary>
        int MAX_WAIT_FOR_CANCEL = 120000;

        bool mbFetchAcls = false;

        /// <summary>
        /// Shared by the changeset, branch, label and review steps and by the parent resolution.
        /// One instance is used for each clone.
        /// </summary>
        ChangesetTranslator mCsetTranslator =
            new ChangesetTranslator();

        /// <summary>
        /// Shared by every helper cloner and by ProcessRevision. ACL ids, the replicated revisions
        /// and the final serialized objects are all read from it.
        /// </summary>
        ReplicatedObjects mReplicatedObjects =
            new ReplicatedObjects();

        //Status
        object mStatusLock = new object();
        ReplicationStatus mStatus = new ReplicationStatus();

        ReplicatedDataInfo mFinalStatusInfo = new ReplicatedDataInfo();

        /// <summary>
        /// mCancelLock guards mbIsCancelled. mWaitCancelLock guards mbIsFetchFinished and is the
        /// monitor that WaitForCancel waits on and CreatePackage pulses.
        /// </summary>
        object mCancelLock = new object();
        object mWaitCancelLock = new object();

        PackageWriter mPackageWriter;
        IClonerQuery mClonerQuery;
        IBackendTreesFetcher mCsetProcessor;

        bool mbIsCancelled;
        bool mbIsFetchFinished;
        bool mbIsLastSegment;

        uint mRevsCount;
        long mReadTrees;

        INameFromSeid mNameFromSeid;

        IRepositoryQuery mRepositoryQuery;
        IAclQuery mAclQuery;
        ISeidQuery mSeidQuery;

        RepId mRepId;

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
