/*
 * Builds a replication package for one branch of a repository by running a fixed series of fetch
 * stages and writing each section through a PackageWriter. Stages run in order: changesets are
 * loaded first, then revision trees, branches, items, labels, links, changesets, move
 * realizations, reviews, attributes, ACLs, unconnected references and SEIDs. Every fetched object
 * is registered by object id in a shared dictionary, which later drives ACL and SEID collection,
 * the duplicate-GUID check and the final replicated-objects section. Ids that are referenced but
 * not fetched are queued as objects to check and resolved near the end. Cancel sets a locked flag
 * that Fetch polls between stages, and WaitForCancel blocks until CreatePackage signals that
 * fetching has ended.
 */
using System;
using System.Threading;
using System.Data;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

using Codice.LogWrapper;

using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Server.PerfCounters;

using Codice.CM.Data;
using Codice.CM.Data.Replication;

using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Server.Replication
{
    public class Replicator : IReplicator, ICancelableProcess, IObjectToCheckChecker
    {
        /// <summary>
        /// Created in the constructor and used by every stage; Cancel, Dispose, GetPackageFile and
        /// GetPackage all go through it.
        /// </summary>
        private PackageWriter mPackageWriter = null;
        private RepId mRepId;
        private long mBrId;

        private ReplicationParameters mReplicationParams;

        /// <summary>
        /// Keyed by object id. AddReplicatedObject ignores an id that is already present, so the
        /// first registration of an object wins; FetchUnconnected and ProcessBranchBaseCset call
        /// Add directly instead.
        /// </summary>
        private Dictionary<long, ReplicatedObjectInfoPusher> mReplicatedObjects =
            new Dictionary<long, ReplicatedObjectInfoPusher>();

        /// <summary>
        /// Keyed by ACL id. The value stays null from PushAclToProcess until ProcessAllACLs stores
        /// the resolved clone or removes the key.
        /// </summary>
        private Dictionary<long, Acl> mACLs = new Dictionary<long, Acl>();
        /// <summary>
        /// Used as a set, with key and value holding the same id. Ids can become replicated after
        /// being queued, so FetchUnconnected checks them again.
        /// </summary>
        private Dictionary<long, long> mObjectsToCheck = new Dictionary<long, long>();
        /// <summary>
        /// Entries of the cloned ACLs; FetchSEIDs replaces each entry's Seid with one built from
        /// the repository SEID id.
        /// </summary>
        private List<AclEntry> mAclEntriesToCheck = new List<AclEntry>();

        private ReplicatorChangesets mChangesets = new ReplicatorChangesets();

        /// <summary>
        /// Assigned by FetchReviews and read in FetchSEIDs through GetSeidIdsFromAssigneeOnReviews;
        /// Fetch always runs FetchReviews first.
        /// </summary>
        private List<ReviewInfo> mReviewsToCheck;

        private IReplicatorQuery mReplicatorQuery;
        private IBackendTreesFetcher mBackendTreesFetcher;
        private IAclQuery mAclQuery;
        private ISeidQuery mSeidQuery;

        private ChangesetIdToObjIdConverter mChangesetIdToObjIdConverter;

        /// <summary>
        /// Orders branches by ascending Id before SerializeBranches.
        /// </summary>
        private class BranchIdComparer : IComparer<BranchInfo>
        {
            int IComparer<BranchInfo>.Compare(BranchInfo x, BranchInfo y)
            {
                if (x.Id < y.Id)
                    return -1;

                if (x.Id > y.Id)
                    return 1;

                return 0;
            }
        }

        /// <summary>
        /// Orders changesets by ascending ChangesetId (the changeset number, not the object Id)
        /// before SerializeChangesets.
        /// </summary>
        private class ChangesetComparer : IComparer<ChangesetInfo>
        {
            int IComparer<ChangesetInfo>.Compare(ChangesetInfo x, ChangesetInfo y)
            {
                if (x.ChangesetId < y.ChangesetId)
                    return -1;

                if (x.ChangesetId > y.ChangesetId)
                    return 1;

                return 0;
            }
        }

        /// <summary>
        /// Date window passed to GetMoveRealizations; Fetch sets it after FetchRevisions, which can
        /// add a base changeset to mChangesets.
        /// </summary>
        private DateTime mStartingDate;
        private DateTime mEndDate;

        /// <summary>
        /// Guards mStatus and the progress reset in SetStatus so GetStatus never reads a
        /// half-updated status.
        /// </summary>
        private object mStatusLock = new object();
        private ReplicationStatus mStatus = new ReplicationStatus();
        /// <summary>
        /// Read and written only under mCancelLock.
        /// </summary>
        private bool mbIsCancelled = false;
        /// <summary>
        /// Read and written only under mWaitCancelLock, together with the Monitor.Pulse that wakes
        /// WaitForCancel.
        /// </summary>
        private bool mbIsFetchFinished = false;

        private object mCancelLock = new object();
        private object mWaitCancelLock = new object();

        /// <summary>
        /// Each stage fills its own counter here; CreatePackage copies it into mStatus.Info only
        /// when the fetch ends without cancellation.
        /// </summary>
        private ReplicatedDataInfo mFinalStatusInfo = new ReplicatedDataInfo();

        /// <summary>
        /// Shared with TreesReplicator, LinksReplicator and the query calls, which advance it;
        /// SetStatus resets it at the start of each stage.
        /// </summary>
        private ReplicatorProgress mProgress = new ReplicatorProgress();

        private INameFromSeid mNameFromSeid = null;

        /// <summary>
        /// Updated by reference on each GetPackage call from FilePackageReader.Read.
        /// </summary>
        private bool mbIsLastSegment = false;

        private static readonly ILog mLog = LogManager.GetLogger("Replication");


        /// <summary>
        /// Wires the replicator to the default query implementations that the query factories
        /// return.
        /// </summary>
        public static Replicator Build(
            RepositoryInfo repInfo,
            long brId,
            INameFromSeid nameFromSeid,
            ReplicationParameters replicationParams)
        {
            return new Replicator(
                nameFromSeid,
                ReplicatorQueryFactory.GetReplicatorQuery(),
                ReplicatorQueryFactory.GetChangesetTreeReplicator(),
                DataQueryFactory.GetAclQuery(),
                DataQueryFactory.GetSeidQuery(),
                repInfo,
                brId,
                replicationParams);
        }

        /// <summary>
        /// Asserts that the parameters and repository are present and that the branch id is not -1.
        /// The PackageWriter is bound to whatever transaction is current on the constructing
        /// thread.
        /// </summary>
        Replicator(
            INameFromSeid nameFromSeid,
            IReplicatorQuery replicatorQuery,
            IBackendTreesFetcher csetTreeProcessor,
            IAclQuery aclQuery,
            ISeidQuery seidQuery,
            RepositoryInfo repInfo,
            long brId,
            ReplicationParameters replicationParams)
        {
            CmAssert.AssertIsNotNull(replicationParams);
            CmAssert.AssertIsNotNull(repInfo);
            CmAssert.AssertTrue(brId != -1);

            mReplicationParams = replicationParams;
            mNameFromSeid = nameFromSeid;

            mReplicatorQuery = replicatorQuery;
            mBackendTreesFetcher = csetTreeProcessor;
            mAclQuery = aclQuery;
            mSeidQuery = seidQuery;

            mChangesetIdToObjIdConverter = new ChangesetIdToObjIdConverter(this);

            mPackageWriter = new PackageWriter(
                TransactionManager.Get().GetCurrentTransaction(),
                GetReplicationSource(repInfo, replicationParams.CreatePackage));

            mRepId = repInfo.Id;
            mBrId = brId;
        }

        public bool IsLastSegment()
        {
            return mbIsLastSegment;
        }

        /// <summary>
        /// Copies the current progress value into the status object and returns that same shared
        /// instance while holding the lock.
        /// </summary>
        public ReplicationStatus GetStatus()
        {
            lock (mStatusLock)
            {
                mStatus.Progress = mProgress.GetValue();
                return mStatus;
            }
        }

        /// <summary>
        /// The flag, the abandoned status and the writer cancellation are set together under
        /// mCancelLock, so a thread that sees IsCanceled return true also sees the writer
        /// cancelled.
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
        /// Milliseconds passed to Monitor.Wait, so WaitForCancel gives up after 120 seconds.
        /// </summary>
        private const int MAX_WAIT_FOR_CANCEL = 120000;

        /// <summary>
        /// The finished check and the Wait run under the same lock that CreatePackage holds when it
        /// sets the flag and pulses, so a pulse cannot slip in between them. If fetching already
        /// ended the call returns at once; otherwise it returns on the pulse or on timeout.
        /// </summary>
        public void WaitForCancel()
        {
            lock (mWaitCancelLock)
            {
                if(mbIsFetchFinished)
                    return;

                Monitor.Wait(mWaitCancelLock, MAX_WAIT_FOR_CANCEL);
            }
        }

        /// <summary>
        /// On any exception the writer is cancelled and the exception is rethrown. The finally
        /// block always marks fetching as finished, wakes WaitForCancel and records the elapsed
        /// ticks under "Fetch". After a cancellation the status stays OperationAbandoned; otherwise
        /// the final counts are published and the status becomes FetchingFinished.
        /// </summary>
        public void CreatePackage()
        {
            int dwInitialTime = Environment.TickCount;

            try
            {
                Log4NetThreadContext.Init();

                Fetch();
            }
            catch (Exception)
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

                OperationsPerfCounters.RecordOperationExecution(
                    "Fetch",
                    Environment.TickCount - dwInitialTime);
            }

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
        /// Reads up to size bytes starting at offset from the package file and updates
        /// mbIsLastSegment, which IsLastSegment then returns.
        /// </summary>
        public byte[] GetPackage(long offset, int size)
        {
            Log4NetThreadContext.Init();

            try
            {
                return FilePackageReader.Read(mPackageWriter.GetFile(), offset, size, ref mbIsLastSegment);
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
        /// Skips ids that are already replicated or already queued. For example, if a review
        /// targets object 42 and 42 was loaded as a changeset, nothing is queued.
        /// </summary>
        public void AddObjectToCheck (long objId)
        {
            if (mReplicatedObjects.ContainsKey(objId))
                return;

            if (mObjectsToCheck.ContainsKey(objId))
                return;

            mObjectsToCheck.Add(objId, objId);
        }

        /// <summary>
        /// Stage order matters. Revisions need the complete changesets from LoadChangesets, and
        /// they yield the branch and item ids for FetchBranches and FetchItems. FetchUnconnected
        /// runs after every stage that queues ids, ACL processing included. FetchSEIDs must precede
        /// SerializeACLs because it rewrites ACL entry SEIDs. The package is closed only when no
        /// cancellation was seen.
        /// </summary>
        void Fetch()
        {
            mLog.Info("Starting to fetch");

            int dwInitialTime = Environment.TickCount;

            LoadChangesets(mRepId);

            int dwLoadTimeMs = Environment.TickCount;

            SetStatus(EnumReplicationStatus.FetchingRevisions);
            mLog.Info("Fetching revisions");
            TreesReplicator csToTreesReplicator = new TreesReplicator(mRepId, mReplicatedObjects, mProgress);
            FetchRevisions(mRepId, csToTreesReplicator);

            mLog.InfoFormat("{0} revisions fetched in {1}ms",
                csToTreesReplicator.ReadRevsCount, Environment.TickCount - dwLoadTimeMs);

            // Computed here because FetchRevisions may have added or removed a branch base
            // changeset.
            mStartingDate = GetStartingDate();
            mEndDate = mChangesets.GetEndDate();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingBranches);
            mLog.Info("Fetching branch");
            FetchBranches(mRepId, csToTreesReplicator.RevisionBranchIds);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingItems);
            mLog.Info("Fetching items");
            FetchItems(mRepId, csToTreesReplicator.RevisionItemIds);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingLabels);
            mLog.Info("Fetching labels");
            FetchLabels(mRepId, mBrId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingLinks);
            mLog.Info("Fetching links");
            LinksReplicator linksFetcher = new LinksReplicator(
                this, mPackageWriter, mFinalStatusInfo, mReplicatorQuery, mChangesets, mProgress);
            linksFetcher.FetchLinks(mRepId, mBrId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingChangeSets);
            mLog.Debug("Fetching changesets");
            FetchChangesets(mRepId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingMoveRealizations);
            mLog.Debug("Fetching move realizations in branch");
            FetchMoveRealizations(mRepId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReviews);
            mLog.Debug("Fetching reviews in branch");
            FetchReviews(mRepId, mBrId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingAttributes);
            mLog.Debug("Fetching attributes");
            FetchAttributes(mRepId, mBrId);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingACLs);
            mLog.Debug("Fecthing acls");
            ProcessAllACLs();

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingReferences);
            mLog.Debug("Fetching unconnected objects");
            FetchUnconnected(mObjectsToCheck);

            if (IsCanceled())
                return;

            SetStatus(EnumReplicationStatus.FetchingSEIDs);
            mLog.Debug("Fetching seids");
            FetchSEIDs();

            SerializeACLs();

            // A duplicated GUID throws here, before the replicated objects are written and the
            // package is closed; CreatePackage then cancels the writer.
            CheckDuplicatedGuids();

            FetchReplicatedObjects();

            if (IsCanceled())
                return;

            // Reached only when the whole pipeline completes without cancellation.
            mPackageWriter.Close();

            mLog.InfoFormat("Time total fetch {0} ms", Environment.TickCount - dwInitialTime);
        }

        /// <summary>
        /// Each new stage starts with progress at zero.
        /// </summary>
        void SetStatus(EnumReplicationStatus status)
        {
            lock (mStatusLock)
            {
                mStatus.Status = status;
                mStatus.Progress = 0;
                mProgress.Reset();
            }
        }

        /// <summary>
        /// Writes the tree-node index entry and reserves a count slot with PushCountOffset;
        /// WriteCount fills it after the trees are read. With no complete changesets, the last
        /// changeset of the branch is taken; if it belongs to another branch, it is added as a base
        /// changeset. If no revisions are then read, it is removed again, so an empty branch does
        /// not replicate its parent's changeset.
        /// </summary>
        void FetchRevisions(RepId repId, TreesReplicator treesReplicator)
        {
            mPackageWriter.WriteIndexEntry(ObjectIndex.TreeNodes);

            mPackageWriter.PushCountOffset();

            List<ChangesetInfo> changesets = mChangesets.GetCompleteChangesets();

            bool bIsCheckChangeSetForRevision = false;

            if (changesets.Count == 0)
            {
                ChangesetInfo csInfo = GetBranchChangeset(repId, mBrId);

                if (csInfo.BranchId != mBrId)
                {
                    changesets.Add(csInfo);
                    AddBranchBaseCset(csInfo);
                    bIsCheckChangeSetForRevision = true;
                }
            }

            mBackendTreesFetcher.FetchChangesetTrees(
                repId,
                changesets,
                treesReplicator,
                mPackageWriter,
                mReplicationParams.BaseChangeset);

            foreach (long revisionId in treesReplicator.RevisionIdsToCheck)
            {
                AddObjectToCheck(revisionId);
            }

            foreach (long csetId in treesReplicator.ReferencedChangesets)
            {
                mChangesets.AddReferencedChangeset(csetId);
            }

            uint dwReadRevsCount = treesReplicator.ReadRevsCount;

            if (bIsCheckChangeSetForRevision && dwReadRevsCount == 0)
                RemoveBranchBaseCset(changesets[0].ChangesetId);

            mPackageWriter.WriteCount(dwReadRevsCount);
            mFinalStatusInfo.CreatedRevs = dwReadRevsCount;
        }

        /// <summary>
        /// Registers the base changeset as a replicated object, as a complete changeset and with
        /// the id converter, so later stages treat it like a loaded one.
        /// </summary>
        private void AddBranchBaseCset(ChangesetInfo csInfo)
        {
            ProcessBranchBaseCset(csInfo);

            mChangesets.AddCompleteChangeset(csInfo);
            mChangesetIdToObjIdConverter.AddChangeset(csInfo);
        }

        /// <summary>
        /// Builds the replicated-object record by hand from the changeset fields, queues its ACL,
        /// and clears Owner.
        /// </summary>
        private void ProcessBranchBaseCset (ChangesetInfo csInfo)
        {
            ReplicatedObjectInfoPusher replicatedObject =
                new ReplicatedObjectInfoPusher();

            replicatedObject.ObjectId = csInfo.Id;
            replicatedObject.GUID = csInfo.GUID;
            replicatedObject.aclId = csInfo.FIdAcl;
            replicatedObject.seidId = csInfo.FIdOwner;
            replicatedObject.bIsReference = false;

            mReplicatedObjects.Add(csInfo.Id, replicatedObject);

            PushAclToProcess(csInfo.Id, csInfo.FIdAcl);

            csInfo.Owner = null;
        }

        /// <summary>
        /// The lookup is by changeset number, but mReplicatedObjects is keyed by object id, so the
        /// object id is read from the found changeset first.
        /// </summary>
        private void RemoveBranchBaseCset(long csId)
        {
            ChangesetInfo bcheckcsInfo = mChangesets.GetCompleteChangeset(csId);

            if (bcheckcsInfo != null)
                mReplicatedObjects.Remove(bcheckcsInfo.Id);

            mChangesets.RemoveCompleteChangeset(csId);
        }

        /// <summary>
        /// Only items referenced by the fetched revisions are queried.
        /// </summary>
        void FetchItems(RepId repId, ICollection<long> itemIds)
        {
            mProgress.Reset();

            List<ItemInfo> itemInfos = mReplicatorQuery.GetBranchItems(repId, mBrId, itemIds, this, mProgress);

            foreach (ItemInfo item in itemInfos)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(item));
            }

            mPackageWriter.SerializeItems(itemInfos);
            mFinalStatusInfo.CreatedItems = itemInfos.Count;
        }

        /// <summary>
        /// Walks parent branches breadth-first. Each round queries the pending ids, registers the
        /// results, and queues every parent that is neither processed nor pending; a ParentBranch
        /// of -1 ends a chain. For example, revisions on branch 5, whose parent is 3 and whose
        /// grandparent is 1, take the rounds {5, target}, {3}, {1}.
        /// </summary>
        void FetchBranches(RepId repId, Dictionary<long, object> revisionBranches)
        {
            Dictionary<long, object> pendingBranchIds =
                new Dictionary<long, object>(revisionBranches);

            pendingBranchIds[mBrId] = null;

            Dictionary<long, object> processedBranches = new Dictionary<long, object>();

            List<BranchInfo> allBranches = new List<BranchInfo>();

            BranchCsetIdProxy branchCsetIdProxy = new BranchCsetIdProxy();
            Dictionary<long, IList<BranchInfo>> branchesByCheckinCsetId =
                new Dictionary<long, IList<BranchInfo>>();

            while (pendingBranchIds.Count > 0)
            {
                List<BranchInfo> branches = mReplicatorQuery.GetBranchesFromIds(repId, pendingBranchIds.Keys, this);

                allBranches.AddRange(branches);

                pendingBranchIds.Clear();

                foreach (BranchInfo branchInfo in branches)
                {
                    AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(branchInfo));
                    processedBranches.Add(branchInfo.Id, null);

                    mChangesetIdToObjIdConverter.TryConvertCsetIdToObjId(
                        branchInfo, branchesByCheckinCsetId, branchCsetIdProxy);
                }

                foreach (BranchInfo branch in branches)
                {
                    if (branch.ParentBranch != -1 &&
                        !processedBranches.ContainsKey(branch.ParentBranch) &&
                        !pendingBranchIds.ContainsKey(branch.ParentBranch))
                    {
                        pendingBranchIds.Add(branch.ParentBranch, null);
                    }
                }
            }

            // Resolves all the collected changeset ids to object ids in one batch, after every
            // round has run.
            mChangesetIdToObjIdConverter.ConvertCsetIdsToObjIds(
                repId, branchesByCheckinCsetId, branchCsetIdProxy);
            allBranches.Sort(new BranchIdComparer());

            mPackageWriter.SerializeBranches(allBranches);
            mFinalStatusInfo.CreatedBranches = new List<Codice.CM.Common.BranchInfo>();
        }

        /// <summary>
        /// The first registration of an id wins, and its ACL is queued at the same time.
        /// </summary>
        internal void AddReplicatedObject(ReplicatedObjectInfoPusher replicated)
        {
            if (mReplicatedObjects.ContainsKey(replicated.ObjectId))
                return;

            mReplicatedObjects.Add(replicated.ObjectId, replicated);
            PushAclToProcess(replicated.ObjectId, replicated.aclId);
        }

        /// <summary>
        /// Labels of the target branch are registered and serialized; changeset ids on them are
        /// resolved to object ids in one batch after the loop.
        /// </summary>
        IList<long> FetchLabels(RepId repId, long brId)
        {
            mProgress.Reset();

            long datetime = Environment.TickCount;
            List<MarkerInfo> markers = mReplicatorQuery.GetBranchLabels(repId, brId, this, mProgress);
            mLog.DebugFormat("Time to fetch all markers {0} ms", Environment.TickCount - datetime);

            List<long> labelsIds = new List<long>();

            MarkerCsetIdProxy markerCsetIdProxy = new MarkerCsetIdProxy();
            Dictionary<long, IList<MarkerInfo>> markersByCheckinCsetId =
                new Dictionary<long, IList<MarkerInfo>>();

            foreach (MarkerInfo marker in markers)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(marker));

                labelsIds.Add(marker.Id);

                mChangesetIdToObjIdConverter.TryConvertCsetIdToObjId(
                    marker, markersByCheckinCsetId, markerCsetIdProxy);
            }

            mChangesetIdToObjIdConverter.ConvertCsetIdsToObjIds(
                repId, markersByCheckinCsetId, markerCsetIdProxy);
            mPackageWriter.SerializeLabels(markers);
            mFinalStatusInfo.CreatedLabels = markers.Count;

            return labelsIds;
        }

        /// <summary>
        /// Review targets and comment revisions are queued as objects to check. Comments are
        /// serialized before reviews, and the reviews are kept for the SEID stage.
        /// </summary>
        void FetchReviews(RepId repId, long brId)
        {
            mProgress.Reset();

            long lTimeMs = Environment.TickCount;
            List<ReviewInfo> reviews = mReplicatorQuery.GetBranchReviews(repId, brId, this, mProgress);

            foreach (ReviewInfo review in reviews)
            {
                AddObjectToCheck(review.TargetId);
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(review));
            }

            List<ReviewCommentInfo> reviewComments = GetCommentsForReviews(repId, reviews);

            foreach (ReviewCommentInfo reviewComment in reviewComments)
            {
                AddObjectToCheck(reviewComment.RevisionId);
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(reviewComment));
            }

            mPackageWriter.SerializeReviewComments(reviewComments);
            mFinalStatusInfo.CreatedReviewComments = reviewComments.Count;
            mLog.DebugFormat("{0} reviewcomments retrieved", reviewComments.Count);

            mPackageWriter.SerializeReviews(reviews);
            mFinalStatusInfo.CreatedReviews = reviews.Count;
            mReviewsToCheck = reviews;

            mLog.DebugFormat("Time to fetch all reviews {0} ms", Environment.TickCount - lTimeMs);
        }

        /// <summary>
        /// Returns an empty list without querying when there are no reviews.
        /// </summary>
        private List<ReviewCommentInfo> GetCommentsForReviews (
            RepId repId, List<ReviewInfo> reviews)
        {
            if (reviews == null || reviews.Count == 0)
                return new List<ReviewCommentInfo>();

            List<long> reviewIds = new List<long>();

            foreach (ReviewInfo review in reviews)
            {
                reviewIds.Add(review.Id);
            }

            return mReplicatorQuery.GetReviewComments(repId, reviewIds, this, mProgress);
        }

        /// <summary>
        /// Uses the timestamp of the StartChangeset number when that changeset exists; otherwise it
        /// falls back to the start date from the loaded changesets.
        /// </summary>
        DateTime GetStartingDate()
        {
            ChangesetInfo firstSetInfo =
                DataQueryFactory.Get().FindChangesetByNumber(mRepId, mReplicationParams.StartChangeset);

            if (firstSetInfo != null)
                return firstSetInfo.UtcTimeStamp;

            return mChangesets.GetStartDate();
        }

        /// <summary>
        /// Collects each distinct attribute id from the realizations and then fetches those
        /// attributes. The source object of each realization is queued to check. Attributes are
        /// serialized before their realizations.
        /// </summary>
        void FetchAttributes(RepId repId, long brId)
        {
            mProgress.Reset();

            List<long> attrIds = new List<long>();

            List<ReplicatedAttributeRealization> attrReals = mReplicatorQuery.GetAttributeRealizationsFromBranchObjects(repId, brId, this, mProgress);

            foreach (ReplicatedAttributeRealization attrReal in attrReals)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(attrReal));
                AddObjectToCheck(attrReal.SourceObject);

                if (!attrIds.Contains(attrReal.AttributeId))
                    attrIds.Add(attrReal.AttributeId);
            }

            List<AttributeInfo> attrs = mReplicatorQuery.GetAttributes(repId, attrIds, this, mProgress);

            foreach (AttributeInfo attribute in attrs)
            {
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(attribute));
            }

            mPackageWriter.SerializeAttributes(attrs);
            mPackageWriter.SerializeAttributeReals(attrReals);
            mFinalStatusInfo.CreatedAttributeReals = attrReals.Count;
            mFinalStatusInfo.CreatedAttributes = attrs.Count;
        }

        /// <summary>
        /// A changeset is marked complete when it is listed in MissingCs or when a package is being
        /// created. A root revision id of -1 is not queued.
        /// </summary>
        void LoadChangesets(RepId repId)
        {
            mProgress.Reset();

            List<ChangesetInfo> dbchangesets = mReplicatorQuery.GetChangesets(repId, mBrId, this, mProgress);

            foreach (ChangesetInfo changeset in dbchangesets)
            {
                mChangesetIdToObjIdConverter.AddChangeset(changeset);

                if (changeset.RootRevId != -1)
                    AddObjectToCheck(changeset.RootRevId);

                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(changeset));

                if (IsMissingChangeset(changeset.ChangesetId) || mReplicationParams.CreatePackage)
                    mChangesets.AddCompleteChangeset(changeset);
                else
                    // Every other loaded changeset is recorded as read, so GetPartialChangesets can
                    // reuse it without querying it again.
                    mChangesets.AddReadChangeset(changeset);
            }
        }

        /// <summary>
        /// Linear scan; a null MissingCs list means no changeset is missing.
        /// </summary>
        bool IsMissingChangeset(long csetId)
        {
            if (mReplicationParams.MissingCs == null)
                return false;

            foreach (long missingCsId in mReplicationParams.MissingCs)
            {
                if (missingCsId == csetId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Queries the changesets still pending to be read and merges them into the already-read
        /// list. Every returned changeset, including ones loaded earlier, is marked not complete.
        /// </summary>
        List<ChangesetInfo> GetPartialChangesets(RepId repId)
        {
            mProgress.Reset();

            List<long> changesetIds = mChangesets.GetPendingToReadChangesetIds();
            List<ChangesetInfo> readChangesets = mChangesets.GetAlreadyReadChangesets();

            List<ChangesetInfo> changesets = mReplicatorQuery.GetPartialChangesets(repId, changesetIds, this, mProgress);

            foreach (ChangesetInfo changeset in changesets)
            {
                readChangesets.Add(changeset);
                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(changeset));
            }

            foreach (ChangesetInfo readChangeset in readChangesets)
            {
                readChangeset.bIsComplete = false;
            }

            return readChangesets;
        }

        /// <summary>
        /// Merges complete and partial changesets, resolves their parents, and sorts them by number
        /// before serializing.
        /// </summary>
        void FetchChangesets(RepId repId)
        {
            List<ChangesetInfo> changesets = mChangesets.GetCompleteChangesets();

            changesets.AddRange(GetPartialChangesets(repId));

            ResolveParentChangesets(repId, changesets);

            changesets.Sort(new ChangesetComparer());
            mPackageWriter.SerializeChangesets(changesets);
            mFinalStatusInfo.CreatedChangesets = changesets.Count;
        }

        /// <summary>
        /// First loads the owners of non-reference replicated objects. Each ACL entry's SEID is
        /// then looked up in the repository: if it is already indexed, the entry is rewritten to
        /// the id; if the id is at least 0, it is indexed and rewritten; otherwise the entry is
        /// left unchanged. Review assignees are added last, and every indexed SEID is serialized
        /// with its name.
        /// </summary>
        void FetchSEIDs()
        {
            List<long> seidIds = GetSeidIdsFromReplicatedObjects(mReplicatedObjects);

            Dictionary<long, SEID> indexedSeids = new Dictionary<long, SEID>();
            LoadSeids(seidIds, indexedSeids);

            foreach (AclEntry aclEntry in mAclEntriesToCheck)
            {
                SEID seid = aclEntry.Seid;
                long id = mSeidQuery.GetRepositorySeidId(mRepId, seid);

                if (indexedSeids.ContainsValue(seid))
                {
                    aclEntry.Seid = new SEID(id.ToString(), seid.IsGroup);
                    continue;
                }

                if (id >= 0)
                {
                    indexedSeids.Add(id, seid);
                    aclEntry.Seid = new SEID(id.ToString(), seid.IsGroup);
                }
            }

            seidIds = GetSeidIdsFromAssigneeOnReviews(mReviewsToCheck, indexedSeids);

            LoadSeids(seidIds, indexedSeids);

            List<ReplicatedSEID> serializableSeids = new List<ReplicatedSEID> ();
            foreach (long key in indexedSeids.Keys)
            {
                SEID seid = indexedSeids[key];

                CmAssert.AssertIsNotNull(seid);

                string seidName = mNameFromSeid.GetNameFromSeid(seid);

                serializableSeids.Add(new ReplicatedSEID(key, seid, seidName));
            }

            mPackageWriter.SerializeSEIDs(serializableSeids);
        }

        /// <summary>
        /// Distinct owner SEID ids, skipping references and -1.
        /// </summary>
        List<long> GetSeidIdsFromReplicatedObjects(
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects)
        {
            List<long> seidIds = new List<long>();

            foreach (ReplicatedObjectInfoPusher replicated in replicatedObjects.Values)
            {
                long seidId = replicated.seidId;

                if (!replicated.bIsReference &&
                    seidId != -1 && !seidIds.Contains(seidId))
                {
                    seidIds.Add(replicated.seidId);
                }
            }

            return seidIds;
        }

        /// <summary>
        /// Skips negative assignee ids, ids already indexed, and repeats, so LoadSeids never adds a
        /// key twice from this list.
        /// </summary>
        private List<long> GetSeidIdsFromAssigneeOnReviews(List<ReviewInfo> reviewsToCheck, Dictionary<long, SEID> indexedSeids)
        {
            List<long> seidIds = new List<long>();

            foreach (ReviewInfo review in mReviewsToCheck)
            {
                long assigneeSeidId = review.FIdAssignee;

                if (assigneeSeidId < 0)
                    continue;

                if (indexedSeids.ContainsKey(assigneeSeidId))
                    continue;

                if (seidIds.Contains(assigneeSeidId))
                    continue;

                seidIds.Add(review.FIdAssignee);
            }

            return seidIds;
        }

        /// <summary>
        /// Pairs ids and results by position, so it relies on the query returning one SEID per id
        /// in the same order.
        /// </summary>
        void LoadSeids(List<long> seidIds, Dictionary<long, SEID> seds)
        {
            List<SEID> seidList = mReplicatorQuery.GetSeidsFromIds(mRepId, seidIds);

            for (int index = 0; index < seidIds.Count; index++)
            {
                seds.Add(seidIds[index], seidList[index]);
            }
        }

        /// <summary>
        /// Queries move realizations within the date window. The source directory revision and the
        /// item are queued to check, and the destination directory revision is queued unless it is
        /// -1.
        /// </summary>
        void FetchMoveRealizations(RepId repId)
        {
            mProgress.Reset();

            List<ReplicatedMoveRealization> moveReals = mReplicatorQuery.GetMoveRealizations(
                repId,
                mStartingDate,
                mEndDate,
                mReplicatedObjects,
                this,
                mProgress);

            foreach (ReplicatedMoveRealization moveReal in moveReals)
            {
                AddObjectToCheck(moveReal.SrcDirRevId);

                if (moveReal.DstDirRevId != -1)
                    AddObjectToCheck(moveReal.DstDirRevId);

                AddObjectToCheck(moveReal.ItemId);

                AddReplicatedObject(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(moveReal));
            }

            mLog.DebugFormat("{0} moverealizations retrieved", moveReals.Count);
            mPackageWriter.SerializeMoveReals(moveReals);
            mFinalStatusInfo.CreatedMoveReals = moveReals.Count;
        }

        /// <summary>
        /// Only ids that are not -1 and are still not replicated are queried. Results are added
        /// directly, without queuing their ACLs. Progress ends at the total object count.
        /// </summary>
        void FetchUnconnected(IDictionary<long, long> list)
        {
            List<long> missingIds = new List<long>();

            foreach (long id in list.Keys)
            {
                if (id == -1)
                    continue;

                if (!mReplicatedObjects.ContainsKey(id))
                {
                    missingIds.Add(id);
                }
            }

            List<ReplicatedObjectInfoPusher> missingObjects =
                mReplicatorQuery.GetUnconnectedObjects(mRepId, missingIds, this);

            foreach (ReplicatedObjectInfoPusher replicated in missingObjects)
            {
                mReplicatedObjects.Add(replicated.ObjectId, replicated);
            }

            mProgress.Set(mReplicatedObjects.Count);
        }

        /// <summary>
        /// Serializes a snapshot of all replicated objects, including those found by
        /// FetchUnconnected.
        /// </summary>
        void FetchReplicatedObjects()
        {
            mPackageWriter.SerializeReplicatedObjects(
                new List<ReplicatedObjectInfoPusher>(
                    mReplicatedObjects.Values));
        }

        /// <summary>
        /// A ParentId of -1 means no parent. A value below -1 holds a negated object id, which is
        /// made positive and queued to check, so -57 becomes 57. Any other value is collected for
        /// batch conversion from changeset id to object id.
        /// </summary>
        void ResolveParentChangesets(RepId repId, List<ChangesetInfo> changesets)
        {
            ChangesetParentCsetIdProxy changesetParentProxy = new ChangesetParentCsetIdProxy();
            Dictionary<long, IList<ChangesetInfo>> changesetsByCheckinCsetId = new
                Dictionary<long, IList<ChangesetInfo>>();

            foreach (ChangesetInfo changeset in changesets)
            {
                if (changeset.ParentId == -1)
                    continue;

                if (changeset.ParentId < -1)
                {
                    changeset.ParentId = -changeset.ParentId;
                    AddObjectToCheck(changeset.ParentId);
                    continue;
                }

                mChangesetIdToObjIdConverter.TryConvertCsetIdToObjId(
                    changeset, changesetsByCheckinCsetId, changesetParentProxy);
            }

            mChangesetIdToObjIdConverter.ConvertCsetIdsToObjIds(
                repId, changesetsByCheckinCsetId, changesetParentProxy);
        }

        /// <summary>
        /// Does nothing unless FetchAcls is set. The ACL id is stored with a null placeholder; -1
        /// may be stored and is dropped later.
        /// </summary>
        void PushAclToProcess(long objId, long aclId)
        {
            if (!mReplicationParams.FetchAcls)
                return;

            if (mACLs.ContainsKey(aclId))
                return;

            mACLs[aclId] = null;
        }

        /// <summary>
        /// Iterates a snapshot of the keys because the loop removes and replaces entries. Ids of
        /// -1, ACLs that cannot be read, and ACLs created by the repository server are removed.
        /// Parent ACLs outside the set only have their creator objects queued; they are not added
        /// to mACLs.
        /// </summary>
        void ProcessAllACLs()
        {
            if (!mReplicationParams.FetchAcls)
            {
                mACLs.Clear();
                return;
            }

            IAclQuery aclReader = mAclQuery;

            int offset = 0;
            Dictionary<long, Acl> notReplicatedParents = new Dictionary<long, Acl>();
            IList<long> aclListIds = new List<long>(mACLs.Keys);

            foreach (long aclId in aclListIds)
            {
                mProgress.Set(offset++);

                if (aclId == -1)
                {
                    mACLs.Remove(aclId);
                    continue;
                }

                Acl acl = GetACL(mRepId, aclId, aclReader);

                acl = ProcessAcl(mRepId, acl, notReplicatedParents);

                if (acl == null)
                {
                    mACLs.Remove(aclId);
                    continue;
                }

                mACLs[aclId] = acl;
            }

            AddNotReplicatedParentAclsCreators(mRepId, notReplicatedParents, aclReader);

            mFinalStatusInfo.CreatedACLs = mACLs.Count;
        }

        /// <summary>
        /// Writes the ACLs only when FetchAcls is set.
        /// </summary>
        void SerializeACLs()
        {
            if (!mReplicationParams.FetchAcls)
                return;

            mPackageWriter.SerializeACLs(new List<Acl>(mACLs.Values));
        }

        /// <summary>
        /// For each inherited ACL outside the replicated set, looks it up. A missing one is logged.
        /// If it was created by a repository object, that object is queued to check.
        /// </summary>
        void AddNotReplicatedParentAclsCreators(
            RepId repId,
            Dictionary<long, Acl> notReplicatedParents,
            IAclQuery aclReader)
        {
            foreach (KeyValuePair<long, Acl> notReplicatedParent in notReplicatedParents)
            {
                Acl parentAcl = aclReader.GetRepAcl(repId, notReplicatedParent.Key);

                if (parentAcl == null)
                {
                    mLog.InfoFormat("The parent ACL {0} of ACL {1} can't be found",
                        notReplicatedParent.Key, notReplicatedParent.Value.AclId);
                    continue;
                }

                if (!(parentAcl.CreatorObject is SOTRepObject))
                    continue;

                SOTRepObject sotObj = (SOTRepObject)parentAcl.CreatorObject;

                AddObjectToCheck(sotObj.ObjId);
            }
        }

        /// <summary>
        /// Throws on the first GUID shared by two replicated objects, naming both object ids.
        /// </summary>
        void CheckDuplicatedGuids()
        {
            Dictionary<Guid,ReplicatedObjectInfoPusher> guids =
               new Dictionary<Guid,ReplicatedObjectInfoPusher>();

            foreach (ReplicatedObjectInfoPusher info in mReplicatedObjects.Values)
            {
                if (guids.ContainsKey (info.GUID))
                {
                    string error = string.Format(
        @"Replica has found a duplicated GUID and will be stopped. ObjId {0} and ObjId {1} have the same GUID {2}. Aborting",
                        info.ObjectId,
                        guids[info.GUID].ObjectId,
                        info.GUID);

                    mLog.Fatal(error);
                    throw new Exception(error);
                }

                guids.Add (info.GUID, info);
            }
        }

        /// <summary>
        /// Any exception is logged and turned into null, which ProcessAcl then drops.
        /// </summary>
        Acl GetACL(RepId repId, long aclId, IAclQuery aclReader)
        {
            try
            {
                 return aclReader.GetRepAcl(repId, aclId);
            }
            catch (Exception)
            {
                mLog.ErrorFormat("The aclid {0} (rep:{1}) could not be resolved", aclId, repId);
            }

            return null;
        }

        /// <summary>
        /// Returns null for a missing ACL or one created by the repository server. Otherwise it
        /// clones the ACL and collects its entries for SEID rewriting. A repository creator becomes
        /// SOTReplicatedRepository and is returned at once. Any other creator is asserted to be a
        /// repository object; it is queued to check and replaced with SOTReplicatedRepObject. Each
        /// inherited ACL not yet known is mapped to the first ACL that referenced it.
        /// </summary>
        Acl ProcessAcl(
            RepId repId,
            Acl acl,
            Dictionary<long, Acl> notReplicatedParents)
        {
            if (acl == null)
                return null;

            if (acl.CreatorObject is SOTRepositoryServer)
                return null;

            acl = acl.Clone() as Acl;

            if (acl.Entries != null)
            {
                foreach (AclEntry aclEntry in acl.Entries)
                {
                    mAclEntriesToCheck.Add(aclEntry);
                }
            }

            if (acl.CreatorObject is SOTRepository)
            {
                acl.CreatorObject = new SOTReplicatedRepository();
                return acl;
            }

            if (!(acl.CreatorObject is SOTRepObject))
                CmAssert.AssertFalse(true);

            SOTRepObject sotObj = (SOTRepObject)acl.CreatorObject;

            AddObjectToCheck(sotObj.ObjId);
            acl.CreatorObject = new SOTReplicatedRepObject(sotObj.ObjId);

            if (acl.Inheritance == null)
                return acl;

            foreach (AclInheritanceEntry aclInheritance in acl.Inheritance)
            {
                if (!mACLs.ContainsKey(aclInheritance.AclId)
                    && !notReplicatedParents.ContainsKey(aclInheritance.AclId))
                {
                    notReplicatedParents.Add(aclInheritance.AclId, acl);
                }
            }

            return acl;
        }

        /// <summary>
        /// Gets the number of the last changeset on the branch, then looks that changeset up by
        /// number.
        /// </summary>
        ChangesetInfo GetBranchChangeset(RepId repId, long brId)
        {
            long id = DataQueryFactory.Get().GetLastChangesetOnBranch(repId, brId);

            return DataQueryFactory.Get().FindChangesetByNumber(repId, id);
        }

        /// <summary>
        /// Describes the source repository and whether a package is being built; the constructor
        /// passes it to the PackageWriter.
        /// </summary>
        internal static ReplicationOperationInfo GetReplicationSource(RepositoryInfo repInfo, bool bIsPackage)
        {
            ReplicationSourceInfo source = new ReplicationSourceInfo();

            source.RepositoryName = repInfo.Name;
            source.GUID = repInfo.GUID;
            source.Server = repInfo.Server;

            ReplicationOperationInfo ret = new ReplicationOperationInfo();

            ret.Source = source;
            ret.RepId = repInfo.Id;
            ret.bPackage = bIsPackage;

            return ret;
        }
    }
}
