/*
 * Applies a replication package file to a local repository. Push reads each object kind from the
 * package, maps source object ids, changeset numbers, SEIDs and ACLs to destination values, and
 * writes branches, items, changesets, labels, attributes, links, reviews, revisions, move
 * realizations and ACLs in a fixed order. The stages pass results to each other through fields
 * such as mObjectTranslator, mCsetTranslator, mChangesets, mRevs and mAcls, so a stage can only
 * run after the stages that fill what it reads. Another thread may poll GetStatus, call Cancel,
 * which Push checks between stages, or block in WaitForCancel until Push ends. The class also acts
 * as an IObjectTranslator by mapping source object ids to destination ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Server.Serialization.Replication;

using Codice.CM.Server.Cloud;
using Codice.CM.Server.Replication.Cloud;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

using Codice.Utils;

using Codice.LogWrapper;

using Codice.CM.Server.PerfCounters;

using Codice.CM.Data;


using RevisionInfo = Codice.CM.Common.RevisionInfo;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Holds the state of one push. The constructor opens the package and Push consumes it,
    /// disposing the reader in its finally block, so each instance serves one Push call.
    /// </summary>
    public class Pusher : Codice.CM.Data.IObjectTranslator
    {
        /// <summary>
        /// Stays null until Push passes its last stage; a push that is cancelled or throws leaves
        /// it unset.
        /// </summary>
        public ReplicationOperationBasicInfo ReplicationOperationBasicInfo
        {
            get { return mReplicationOperationBasicInfo; }
        }

        /// <summary>
        /// Zero until WriteReplicationInfo stores the id of the replication log row saved at the
        /// start of Push.
        /// </summary>
        public long ReplicationLogEntryId
        {
            get { return mReplicationLogEntryId; }
        }

        /// <summary>
        /// Uses mPushedBranches, which is only assigned once WriteBranches has run in Push; an
        /// earlier call passes null to the resolver.
        /// </summary>
        internal BranchInfo ResolveBranchInfo(Guid brGuid)
        {
            return PushedBranchesResolver.ResolveBranchInfo(
                mRepId, brGuid, mPushedBranches);
        }


        /// <summary>
        /// The write permission check runs before the package file is opened, so a caller without
        /// permission fails without reading the package. The rest of the constructor only opens the
        /// package and logs the size of each object section.
        /// </summary>
        public Pusher(
            RepId repId,
            string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan)
        {
            // This status is visible through GetStatus even before Push is called.
            mStatus.Status = EnumReplicationStatus.OperationStartingPush;
            mRepId = repId;

            ReplicationPermissionChecker.CheckReplicateWritePermission(mRepId);
            // Each write stage later passes the objects it reads through this adjuster and through
            // the comment adjuster before using them.
            mTimestampAdjuster = new TimestampAdjuster(timespan);
            // The datalayer's comment limit is captured once here and used for every object kind
            // in the package.
            mCommentAdjuster = new CommentAdjuster(Datalayer.GetCommentLimit());

            mLog.Info("Initializing pusher");

            // TickCount is in milliseconds, so the difference logged below is the time taken to
            // open and read the package metadata.
            int iTime = Environment.TickCount;

            mPackageReader = new PackageReader(packageFile);

            mLog.DebugFormat("Time deserializing replication metadata package {0} ms",
                Environment.TickCount - iTime);

            mTranslationMode = translationMode;
            mTranslationTable = translationTable;

            // The Source part of this info is stored later by WriteReplicationInfo; bPackage is
            // copied into the replication log.
            mReplicationInfo = mPackageReader.GetSource();
            mLog.InfoFormat("Pushing package info: server {0}, repository {1}, bPackage {2}",
                mReplicationInfo.Source.Server,
                mReplicationInfo.Source.RepositoryName,
                mReplicationInfo.bPackage);

            // These counts only go to the log; ProcessTrees reads the TreeNodes count again, and
            // each stage reads its own objects when it runs.
            LogPackage("ACLs", mPackageReader.ReadCount(ObjectIndex.ACLs));
            LogPackage("AttributeReals", mPackageReader.ReadCount(ObjectIndex.AttributeReals));
            LogPackage("Attributes", mPackageReader.ReadCount(ObjectIndex.Attributes));
            LogPackage("Branches", mPackageReader.ReadCount(ObjectIndex.Branches));
            LogPackage("Changesets", mPackageReader.ReadCount(ObjectIndex.Changesets));
            LogPackage("Items", mPackageReader.ReadCount(ObjectIndex.Items));
            LogPackage("Labels", mPackageReader.ReadCount(ObjectIndex.Labels));
            LogPackage("LinkReals", mPackageReader.ReadCount(ObjectIndex.LinkReals));
            LogPackage("RevisionMerges", mPackageReader.ReadCount(ObjectIndex.RevisionMerges));
            LogPackage("Links", mPackageReader.ReadCount(ObjectIndex.Links));
            LogPackage("MoveReals", mPackageReader.ReadCount(ObjectIndex.MoveReals));
            LogPackage("ReviewComments", mPackageReader.ReadCount(ObjectIndex.ReviewComments));
            LogPackage("Reviews", mPackageReader.ReadCount(ObjectIndex.Reviews));
            LogPackage("ReplicatedObjects", mPackageReader.ReadCount(ObjectIndex.ReplicatedObjects));
            LogPackage("TreeNodes", mPackageReader.ReadCount(ObjectIndex.TreeNodes));
            LogPackage("SEIDs", mPackageReader.ReadCount(ObjectIndex.SEIDs));
        }
        /// <summary>
        /// A single static logger named Replication is shared by all pushers.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("Replication");

        private void LogPackage(string label, uint count)
        {
            mLog.InfoFormat("{0} Count {1}", label, count);
        }

        /// <summary>
        /// Resets progress to 0 with a total of 100 on each stage change, under mLock so that
        /// GetStatus never reads a half-updated status. Only the PushingFinished stage attaches the
        /// replicated data counters to the status.
        /// </summary>
        void SetStatus(EnumReplicationStatus status)
        {
            lock (mLock)
            {
                mStatus.Status = status;
                mStatus.Progress = 0;

                if (mProgress != null)
                    mProgress.SetTotal(100);

                if (status == EnumReplicationStatus.PushingFinished)
                    mStatus.Info = mReplicatedDataInfo;
            }
        }

        /// <summary>
        /// Copies the current progress into mStatus under the same lock SetStatus uses and returns
        /// the mStatus field itself.
        /// </summary>
        internal ReplicationStatus GetStatus()
        {
            lock (mLock)
            {
                mStatus.Progress = mProgress.GetProgress();
                return mStatus;
            }
        }

        /// <summary>
        /// Only raises a flag. Push sees it at its next IsCancelled check, which happens between
        /// stages and once per tree node in ProcessTrees, and then returns without reaching
        /// PushingFinished.
        /// </summary>
        internal void Cancel()
        {
            lock (mLock)
            {
                mbCancelled = true;
            }
        }

        /// <summary>
        /// Blocks until the finally block of Push pulses mWaitCancelLock or MAX_WAIT_FOR_CANCEL
        /// (120000 ms) passes. Testing mbPushFinished under the same lock that the finally block
        /// takes means a push that already ended returns at once instead of waiting for a pulse
        /// that has already been sent.
        /// </summary>
        public void WaitForCancel()
        {
            lock (mWaitCancelLock)
            {
                if (mbPushFinished)
                    return;

                Monitor.Wait(mWaitCancelLock, MAX_WAIT_FOR_CANCEL);
            }
        }

        /// <summary>
        /// Runs the full push. The stage order is required: the log entry id, object translator and
        /// changeset translator must exist before the writers that use them, changesets are written
        /// before revisions that point to them, and branch heads are updated last with the merge
        /// links written earlier. A cancelled push returns early, but the finally block still
        /// releases resources and notifies waiters.
        /// </summary>
        public virtual void Push()
        {
            int t0 = Environment.TickCount;
            CloudTreesPusher cloudTreePusher = null;
            ICloudSeidResolver seidResolver = null;
            // Captured before the try so the finally block can mark this same transaction as
            // pending to finish on the file-system datalayer.
            Guid mainTransaction = GetCurrentTransaction();

            Log4NetThreadContext.Init();

            try
            {
                int iTime = Environment.TickCount;

                // The transaction timeout is the larger of the configured value and
                // ExtendedTransactionTimeoutMs; with a configured 30 minutes (1800000 ms) the
                // registered timeout is 7200000 ms.
                if (Datalayer.IsFsDatalayer)
                {
                    Datalayer.RegisterExplicitTransaction(
                        mRepId,
                        GetCurrentTransaction(),
                        Math.Max(ServerConf.Get().GetTransactionTimeout(), ExtendedTransactionTimeoutMs));
                }

                // Only on cloud servers are a SEID resolver and a cloud tree pusher created; when
                // cloudTreePusher is non-null, child items go to it instead of the block store and
                // partial trees are written after the revisions.
                if (ServerConf.Get().IsCloud1())
                {
                    seidResolver = Datalayer.CreateSeidIdResolver(mRepId);
                    cloudTreePusher = BuildCloudTreePusher(
                        mRepId, seidResolver, DataManagerFactory.Get().CreateTransactionUsageUpdater());
                }

                // Changesets are read first because both LockChangesets and ReconcileChangesets
                // work on mChangesets.
                mChangesets = mPackageReader.ReadObjects(ObjectIndex.Changesets);

                mLog.Debug("Lock all changesets");
                LockChangesets();
                LogTime("Time LockChangesets {0} ms", iTime);

                mLog.Debug("Write replication source");
                // This must precede every builder that takes mReplicationLogEntryId, such as
                // ReferenceBuilder and RepObjectReplicated, since the id only exists after the log
                // row is saved.
                WriteReplicationInfo();

                // Returning here still runs the finally block; the status stays at the last stage
                // set and ReplicationOperationBasicInfo stays null.
                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.ReconcilingObjects);

                var seidTranslator = new SeidTranslator(mTranslationMode, mTranslationTable);
                var aclTranslator = new AclTranslator(mRepId);

                iTime = Environment.TickCount;
                if (IsCancelled())
                    return;

                mLog.Debug("Building hashes");

                // Builds mObjectTranslator, which every later GetSrcObj call depends on, and
                // translates SEIDs inside the package ACLs.
                CheckDuplicatedGuidsAndBuildHashes(seidTranslator, aclTranslator);

                LogTime("Time BuildHashes {0} ms", iTime);
                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                mLog.Debug("Reconciling objects");
                // Reconciliation yields the changeset translator that maps source changeset
                // numbers and object ids to destination ones for the remaining stages.
                mCsetTranslator = mObjectTranslator.ReconcileObjectIds();

                LogTime("Time ReconcileObjectIds {0} ms", iTime);

                // The SEID translator can only get these translators after reconciliation, since
                // mCsetTranslator is null until then.
                seidTranslator.SetTranslatorForNullOwnerProtection(
                    mObjectTranslator, mCsetTranslator);

                var headsPusher = new HeadsPusher(mRepId, mObjectTranslator, mCsetTranslator);
                var referenceBuilder = new ReferenceBuilder(mRepId, mReplicationLogEntryId);

                iTime = Environment.TickCount;
                if (IsCancelled())
                    return;

                mLog.Debug("Reconciling changesets");
                // Fills mChangesetToComplete and mNewChangesetReferences, which WriteChangeSets
                // consumes later.
                ReconcileChangesets(headsPusher, referenceBuilder);

                LogTime("Time ReconcileChangesets {0} ms", iTime);
                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                mLog.Debug("Checking users to be created");
                // Missing SEIDs are created in the repository before any object that names them as
                // owner or assignee is written.
                CheckUsers(seidTranslator);

                LogTime("Time CheckUsers {0} ms", iTime);

                SetStatus(EnumReplicationStatus.PushingChildren);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                mLog.Debug("Processing the changeset trees");
                // Reads every tree node into mRevs and writes the child entries; WriteRevs later
                // relies on mRevs.
                ProcessTrees(cloudTreePusher);

                LogTime("Time ProcessTrees {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.ReconcilingACLs);
                // Fills mAclsToMerge, which WriteACLs uses to decide between updating and creating
                // each ACL.
                ReconcileAcls(aclTranslator);

                LogTime("Time ReconcileACLs {0} ms", iTime);


                var repObjBuilder = new RepObjectReplicated(mReplicationLogEntryId,
                    seidTranslator, mObjectTranslator, aclTranslator);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingBranches);
                // The result is kept in mPushedBranches for ResolveBranchInfo; the set passed in
                // lists the branches that hold complete changesets.
                mPushedBranches = WriteBranches(headsPusher, repObjBuilder,
                    GetCompleteChangesetsBranches(mChangesets));

                LogTime("Time WriteBranches {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingItems);
                WriteItems(repObjBuilder);

                LogTime("Time WriteItems {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingChangeSets);
                List<ChangesetInfo> newChangesets;
                // completeChangesets feeds the cloud partial trees and the operation info;
                // newChangesets goes to LinksPusher and is null when the package held no
                // changesets.
                List<ChangesetInfo> completeChangesets = WriteChangeSets(repObjBuilder, out newChangesets);

                LogTime("Time WriteChangeSets {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingLabels);
                WriteLabels(repObjBuilder);

                LogTime("Time WriteLabels {0} ms", iTime);

                // Attributes with no translated ACL and the links pusher both fall back to this
                // repository ACL id.
                long repAclId = DataQueryFactory.GetAclQuery().GetRepositoryAcl(mRepId).AclId;

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingAttributes);
                WriteAttributes(aclTranslator, seidTranslator, repAclId);

                LogTime("Time Attributes {0} ms", iTime);

                iTime = Environment.TickCount;
                // Attribute realizations follow attributes directly with no cancellation check
                // between them, as they refer to the attributes just written.
                WriteAttributeRealizations(seidTranslator);

                LogTime("Time AttributeRealizations {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingLinks);


                // LinksPusher shares this pusher's progress, adjusters, translators and counters,
                // so its writes are reflected in the same status and ReplicatedDataInfo.
                var linksPusher = new LinksPusher(
                    mRepId, mProgress, mPackageReader, mTimestampAdjuster, mCommentAdjuster,
                    mReplicatedDataInfo, mObjectTranslator, mCsetTranslator, seidTranslator, newChangesets, repAclId);

                // Links, link realizations and revision merges are written in this order by the
                // same LinksPusher instance.
                linksPusher.WriteLinks();

                LogTime("Time WriteLinks {0} ms", iTime);

                iTime = Environment.TickCount;

                linksPusher.WriteLinkRealizations();

                LogTime("Time WriteLinkRealizations {0} ms", iTime);

                iTime = Environment.TickCount;

                linksPusher.WriteRevisionMerges();

                LogTime("Time WriteRevisionMerges {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                WriteReviews(seidTranslator);

                LogTime("Time WriteReviews {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                WriteReviewComments(seidTranslator);

                LogTime("Time WriteReviewComments {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingRevisions);
                // The returned list covers every translated revision, including on cloud servers
                // the ones that already existed, which the partial trees need.
                List<RevisionInfo> revisions =
                    WriteRevs(referenceBuilder, repObjBuilder, seidTranslator);

                // Partial trees are written only on cloud servers and after WriteRevs, using the
                // complete changesets, the revisions and the merge links to find merge source
                // changesets.
                if (cloudTreePusher != null)
                {
                    int iTimeCloudTrees = Environment.TickCount;
                    cloudTreePusher.WritePartialTrees(
                        completeChangesets,
                        revisions,
                        new MergeSourceCsetsFinder(linksPusher.GetMergeLinks(), mCsetTranslator));
                    LogTime("Time WritePartialTrees {0} ms", iTimeCloudTrees);
                }

                LogTime("Time WriteRevs {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingMoveRealizations);
                WriteMoveRealizations(seidTranslator);

                LogTime("Time WriteMoveRealizations {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.PushingACLs);
                WriteACLs(aclTranslator);

                LogTime("Time WriteACLs {0} ms", iTime);

                iTime = Environment.TickCount;

                if (IsCancelled())
                    return;

                SetStatus(EnumReplicationStatus.ProcessingBranches);
                // Branch heads are updated last, after all changesets and merge links are in
                // place.
                headsPusher.UpdateBranchHeads(linksPusher.GetMergeLinks());

                LogTime("Time UpdateBranchHeads {0} ms", iTime);

                // Closing and nulling the cloud pusher here keeps the finally block from closing
                // it a second time on success.
                if (cloudTreePusher != null)
                {
                    cloudTreePusher.Close();
                    cloudTreePusher = null;
                }

                // Built from the package branches read by WriteBranches and the complete
                // changesets returned by WriteChangeSets.
                mReplicationOperationBasicInfo = GetReplicationOperationInfo(
                    mRepId, mReplicationLogEntryId, mPackageBranches, mObjectTranslator, completeChangesets);

                SetStatus(EnumReplicationStatus.PushingFinished);

                LogTime("Time total push {0} ms", t0);
            }
            finally
            {
                // Runs on success, cancellation and exceptions alike, so a thread in WaitForCancel
                // is woken in every case.
                lock (mWaitCancelLock)
                {
                    mbPushFinished = true;
                    Monitor.Pulse(mWaitCancelLock);
                }

                // The package reader is disposed here, so the same Pusher cannot push the package
                // again.
                mPackageReader.Dispose();
                if (seidResolver != null)
                    seidResolver.CloseDatabaseConnection();
                if (cloudTreePusher != null)
                    cloudTreePusher.Close();
                Log4NetThreadContext.Clean();

                // Runs even when the push failed or was cancelled.
                DataQueryFactory.Get().MakePersistentRepositoryObjectIdAfterBulkOperation(mRepId);

                if (Datalayer.IsFsDatalayer)
                    Datalayer.RegisterTransactionPendingToFinish(mainTransaction);

                // Records the elapsed time of the whole push, whatever its outcome, under the Push
                // operation name.
                OperationsPerfCounters.RecordOperationExecution(
                    "Push",
                    Environment.TickCount - t0);
            }
        }

        /// <summary>
        /// Gathers the repository info, the log entry id and the destination branches touched by
        /// the package, then picks a main branch among them.
        /// </summary>
        static ReplicationOperationBasicInfo GetReplicationOperationInfo(
            RepId repId,
            long replicationLogEntryId,
            IList packageBranches,
            ObjectTranslator objectTranslator,
            List<ChangesetInfo> newCompleteChangeset)
        {
            ReplicationOperationBasicInfo info = new ReplicationOperationBasicInfo();

            info.repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(repId);
            info.replicationLogEntryId = replicationLogEntryId;
            info.branches = GetLocalBranchInfos(repId, packageBranches, objectTranslator);

            // Select as main branch one of the complete
            info.brInfo = GetCompleteReplicatedBranch(newCompleteChangeset, info.branches);
            return info;
        }

        /// <summary>
        /// Returns the source file revisions recorded by WriteRevs, that is new non-directory
        /// revisions; before WriteRevs runs the list is empty.
        /// </summary>
        internal List<RevisionInfo> GetSrcFileRevisions()
        {
            if (mPushedSrcFileRevisionsBySrcId == null)
                return null;

            List<RevisionInfo> pushedFiles = new List<RevisionInfo>();

            foreach (RevisionInfo revInfo in mPushedSrcFileRevisionsBySrcId.Values)
                pushedFiles.Add(revInfo);

            return pushedFiles;
        }

        /// <summary>
        /// Pairs each recorded source revision with its destination id through TranslateId, which
        /// yields -1 for an id the translator cannot map; null values in the dictionary are
        /// skipped.
        /// </summary>
        internal IList<PushedFile> GetPushedFiles()
        {
            if (mPushedSrcFileRevisionsBySrcId == null)
                return null;

            IList<PushedFile> pushedFiles = new List<PushedFile>();

            foreach (RevisionInfo revInfo in mPushedSrcFileRevisionsBySrcId.Values)
            {
                if (revInfo != null)
                {
                    PushedFile file = new PushedFile();
                    file.DstRevId = TranslateId(revInfo.Id);
                    file.SrcRevInfo = revInfo;
                    pushedFiles.Add(file);
                }
            }

            return pushedFiles;
        }

        /// <summary>
        /// Returns the live counters object that every stage increments.
        /// </summary>
        internal ReplicatedDataInfo GetDataInfo()
        {
            return mReplicatedDataInfo;
        }

        /// <summary>
        /// Reads the flag under mLock, the same lock Cancel takes.
        /// </summary>
        bool IsCancelled()
        {
            lock (mLock)
            {
                return mbCancelled;
            }
        }

        /// <summary>
        /// Maps each package branch to its destination object id through the translator and queries
        /// those branches from the local repository in one call.
        /// </summary>
        static List<BranchInfo> GetLocalBranchInfos(
            RepId localRepId,
            IList remoteBranchesInfo,
            ObjectTranslator objectTranslator)
        {
            var localBranchIds = new List<long>();

            foreach (BranchInfo brInfo in remoteBranchesInfo)
            {
                ReplicatedObjectInfoPusher oldObj = objectTranslator.GetSrcObj(brInfo.Id);
                localBranchIds.Add(objectTranslator.GetDstObjectId(brInfo.Id, oldObj));
            }

            return DataQueryFactory.Get().GetBranchInfos(localRepId, localBranchIds);
        }

        /// <summary>
        /// Picks the first affected branch that owns a complete changeset. With complete changesets
        /// on branches 7 and 9 and affected branches [4, 9, 7], branch 9 is returned; with none
        /// matching, or a null list, it falls back to a leaf branch.
        /// </summary>
        static BranchInfo GetCompleteReplicatedBranch(
            List<ChangesetInfo> newCompleteChangesets,
            IList localAffectedBranches)
        {
            if (newCompleteChangesets == null)
                return GetBranchWithNoChildren(localAffectedBranches);

            HashSet<long> completeChangesetBranchIds = new HashSet<long>();

            foreach (ChangesetInfo cs in newCompleteChangesets)
                completeChangesetBranchIds.Add(cs.BranchId);

            List<BranchInfo> filtered = new List<BranchInfo>();

            foreach (BranchInfo branchInfo in localAffectedBranches)
            {
                if (completeChangesetBranchIds.Contains(branchInfo.BranchId))
                    filtered.Add(branchInfo);
            }

            // Return the first complete replicated branch
            if (filtered.Count != 0)
                return filtered[0];

            return GetBranchWithNoChildren(localAffectedBranches);
        }

        /// <summary>
        /// Returns the first branch that is not a parent of any other branch in the list. For A(id
        /// 1, parent 0) and B(id 2, parent 1) the parent set is {0, 1}, so A is skipped and B is
        /// returned; an empty list gives null.
        /// </summary>
        static BranchInfo GetBranchWithNoChildren(IList branchInfos)
        {
            HashSet<long> parentBranchIds = new HashSet<long>();

            foreach (BranchInfo branchInfo in branchInfos)
                parentBranchIds.Add(branchInfo.ParentBranch);

            foreach (BranchInfo branchInfo in branchInfos)
            {
                if (!parentBranchIds.Contains(branchInfo.Id))
                    return branchInfo;
            }

            return null;
        }

        /// <summary>
        /// Collects branch ids of the package changesets flagged complete; incomplete ones are
        /// ignored, and duplicates collapse in the set.
        /// </summary>
        static HashSet<long> GetCompleteChangesetsBranches(IList changesets)
        {
            HashSet<long> result = new HashSet<long>();

            foreach (ChangesetInfo changesetInfo in changesets)
            {
                if (!changesetInfo.bIsComplete)
                    continue;

                result.Add(changesetInfo.BranchId);
            }

            return result;
        }

        /// <summary>
        /// Explicit interface implementation: returns -1 for ids with no translation, otherwise the
        /// destination object id.
        /// </summary>
        long IObjectTranslator.Translate(long revId)
        {
            return TranslateId(revId);
        }

        /// <summary>
        /// Reader and writer are bound to the same current transaction and SEID resolver so partial
        /// trees are read and written within the push transaction.
        /// </summary>
        CloudTreesPusher BuildCloudTreePusher(
            RepId repId, ICloudSeidResolver seidResolver, ITransactionUsageUpdater transactionUsageUpdater)
        {
            Guid mainTransaction = GetCurrentTransaction();
            ICloudTreeWriter treeWriter = CloudTreeOperations.GetTreeWriter(
                repId, mainTransaction, seidResolver);
            ICloudTreeReader treeReader = CloudTreeOperations.GetTreeReader(
                repId, mainTransaction, seidResolver);

            return CloudTreesPusher.Build(treeWriter, treeReader, transactionUsageUpdater);
        }

        Guid GetCurrentTransaction()
        {
            return CmCallContext.Current.GetCurrentTransaction();
        }

        /// <summary>
        /// Assigns destination ids to the parent revision, when there is one (ParentId -1 means
        /// none), and then to the revision itself.
        /// </summary>
        void CalculateRevisionIds(RevisionInfo revInfo)
        {
            if (revInfo.ParentId != -1)
                CalculateObjectId(revInfo.ParentId);

            CalculateObjectId(revInfo.Id);
        }

        void CalculateObjectId(long objId)
        {
            mObjectTranslator.CalculateObjectId(objId);
        }

        /// <summary>
        /// Reads the replicated object records, stops on duplicated GUIDs, builds mObjectTranslator
        /// sized to the record count, registers package SEIDs, and caches the package ACLs.
        /// </summary>
        void CheckDuplicatedGuidsAndBuildHashes(SeidTranslator seidTranslator, AclTranslator aclTranslator)
        {
            List<ReplicatedObjectInfoPusher> replicatedObjects = mPackageReader.ReadReplicatedObjects();

            DoCheckDuplicatedGuids(replicatedObjects);

            mObjectTranslator = new ObjectTranslator(mRepId, replicatedObjects.Count);

            foreach (ReplicatedObjectInfoPusher replObj in replicatedObjects)
                mObjectTranslator.Add(replObj.ObjectId, replObj);

            // SEIDs must be registered before the ACL loop below, which asks the translator for
            // destination SEIDs.
            foreach (ReplicatedSEID repSeid in mPackageReader.ReadObjects(ObjectIndex.SEIDs))
                seidTranslator.AddSeid(repSeid);

            // A package without an ACL section leaves mAcls null, and WriteACLs then does nothing.
            mAcls = mPackageReader.ReadObjects(ObjectIndex.ACLs);
            if (mAcls == null)
                return;

            foreach (Acl srcAcl in mAcls)
            {
                // The source ACL is cached before its entries are rewritten; the entries are
                // changed on the same Acl object, so later stages see destination SEIDs.
                aclTranslator.CacheSrcAcl(srcAcl);

                // Translate seids on the ACL entries
                if (srcAcl.Entries == null)
                    continue;

                // Each entry's SEID data is parsed as a 64-bit source SEID id; Int64.Parse throws
                // FormatException when the text is not a number.
                foreach (AclEntry entry in srcAcl.Entries)
                    entry.Seid = seidTranslator.GetDstSeid(Int64.Parse(entry.Seid.Data));
            }
        }

        /// <summary>
        /// Timestamps and comments are adjusted before reconciliation so the reconciler and later
        /// writers see the adjusted values.
        /// </summary>
        void ReconcileChangesets(
            HeadsPusher headsPusher,
            ReferenceBuilder referenceBuilder)
        {
            mTimestampAdjuster.Adjust(mChangesets);
            mCommentAdjuster.Adjust(mChangesets);

            mChangesetToComplete = new Dictionary<long, ChangesetInfo>();
            mNewChangesetReferences = new List<DataObjectBase>();

            ChangesetsReconciler.ReconcileChangesets(
                mRepId, mChangesets, mChangesetToComplete, mNewChangesetReferences,
                mObjectTranslator, mCsetTranslator, headsPusher, referenceBuilder);
        }

        /// <summary>
        /// Fails the whole push on the first repeated GUID. If objects 5 and 9 share one GUID, the
        /// exception names object 9, the one being checked, and object 5, the one already stored.
        /// </summary>
        void DoCheckDuplicatedGuids(List<ReplicatedObjectInfoPusher> replicatedObjects)
        {
            Dictionary<Guid, ReplicatedObjectInfoPusher> objsByGuid =
                new Dictionary<Guid, ReplicatedObjectInfoPusher>();

            foreach (ReplicatedObjectInfoPusher replObj in replicatedObjects)
            {
                if (objsByGuid.ContainsKey(replObj.GUID))
                {
                    string message = string.Format(
                        "Replica has found a duplicated GUID and will be stopped. ObjId {0} and ObjId {1} have the same GUID {2}. Aborting",
                        replObj.ObjectId,
                        objsByGuid[replObj.GUID].ObjectId,
                        replObj.GUID);
                    mLog.Fatal(message);
                    throw new Exception(message);
                }

                objsByGuid.Add(replObj.GUID, replObj);
            }
        }

        /// <summary>
        /// Locks every package changeset for this repository through the transaction manager before
        /// anything is written.
        /// </summary>
        void LockChangesets()
        {
            TransactionManager.ObjectLocker locker = TransactionManager.Get().Locker;
            locker.LockChangesetsInReplication(mRepId, mChangesets);
        }


        /// <summary>
        /// Streams tree nodes from the package, collecting revisions in mRevs, translating their
        /// ids and buffering child entries that are written in batches to bound memory.
        /// </summary>
        void ProcessTrees(CloudTreesPusher cloudTreePusher)
        {
            uint objectCount = mPackageReader.ReadCount(ObjectIndex.TreeNodes);

            mProgress.SetTotal(objectCount);

            mRevs = new List<RevisionInfo>();

            List<ChildItem> revisionChildren = new List<ChildItem>();
            List<ChildItem> children = new List<ChildItem>();

            for (int i = 0; i < objectCount; i++)
            {
                // Progress advances before the cancellation check, so a cancelled push still
                // counts the node it stopped on.
                mProgress.Increment();

                if (IsCancelled())
                    return;

                RevisionInfo revInfo = mPackageReader.ReadRevisionInfoAndChildren(children);
                revisionChildren.AddRange(children);

                mRevs.Add(revInfo);
                CalculateRevisionIds(revInfo);
                children.Clear();

                // Flushes when i is 0, 5000, 10000 and so on; with 12000 nodes the buffer is
                // written after nodes 0, 5000 and 10000, and the last 1999 children by the call
                // after the loop.
                if (i % MAX_READ_NODES_WITHOUT_WRITTING_CHILDREN == 0)
                    FlushReadChildren(revisionChildren, cloudTreePusher);
            }

            FlushReadChildren(revisionChildren, cloudTreePusher);

            // Revisions are adjusted only after every node has been read.
            mTimestampAdjuster.Adjust(mRevs);
            mCommentAdjuster.Adjust(mRevs);
        }

        /// <summary>
        /// Clearing the buffer after writing keeps the same children from being written again at
        /// the next flush.
        /// </summary>
        void FlushReadChildren(IList children, CloudTreesPusher cloudTreePusher)
        {
            if (children.Count == 0)
                return;

            WriteChildren(children, cloudTreePusher);

            children.Clear();
        }

        /// <summary>
        /// Finds destination SEIDs not yet known in the repository and creates them. If the calling
        /// user is among them, it is moved to the front, so with missing [u2, me, u3] the store
        /// receives [me, u2, u3].
        /// </summary>
        void CheckUsers(SeidTranslator seidTranslator)
        {
            List<SEID> missingUsers = new List<SEID>();

            foreach (SEID seid in seidTranslator.GetDstSeids())
            {
                if (DataQueryFactory.GetSeidQuery().RepositorySeidExists(mRepId, seid))
                    continue;

                missingUsers.Add(seid);
            }

            var user = CmCallContext.Current.GetUser();

            if (missingUsers.Contains(user))
            {
                missingUsers.Remove(user);
                missingUsers.Insert(0, user);
            }

            DataStoreFactory.GetSeidStore().CreateSeidsForPush(mRepId, missingUsers);
        }

        /// <summary>
        /// A new table is created for each run; the reconciler fills it with the ACLs that already
        /// exist and must be merged.
        /// </summary>
        void ReconcileAcls(AclTranslator aclTranslator)
        {
            mAclsToMerge = new Hashtable();
            AclsReconciler.ReconcileAcls(mRepId, mAcls, mAclsToMerge, aclTranslator, mObjectTranslator, mProgress);
        }

        /// <summary>
        /// Reads and adjusts the package branches, keeps them for the operation info, and hands
        /// writing to BranchesWriter.
        /// </summary>
        List<BranchInfo> WriteBranches(
            HeadsPusher headsPusher,
            RepObjectReplicated repObjBuilder,
            HashSet<long> completedCsetBranches)
        {
            mPackageBranches = mPackageReader.ReadObjects(ObjectIndex.Branches);
            mTimestampAdjuster.Adjust(mPackageBranches);
            mCommentAdjuster.Adjust(mPackageBranches);

            return BranchesWriter.WriteBranches(
                mRepId,
                mPackageBranches,
                mObjectTranslator,
                mCsetTranslator,
                repObjBuilder,
                headsPusher,
                mReplicatedDataInfo,
                completedCsetBranches,
                mProgress);
        }

        /// <summary>
        /// Creates only items that do not yet exist on the destination; a package item with no
        /// translator record stops the push. The progress total is three times the item count: this
        /// loop advances once per item, and SaveItems gets the same progress object.
        /// </summary>
        void WriteItems(RepObjectReplicated repObjBuilder)
        {
            IList replicatedItemInfos = mPackageReader.ReadObjects(ObjectIndex.Items);
            mTimestampAdjuster.Adjust(replicatedItemInfos);
            mCommentAdjuster.Adjust(replicatedItemInfos);

            List<ItemInfo> newItems = new List<ItemInfo>();

            mProgress.SetTotal(replicatedItemInfos.Count * 3);

            foreach (ItemInfo itemInfo in replicatedItemInfos)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher oldObj = GetSrcObj(itemInfo.Id);

                if (PusherObjectOperator.IsNull(ref oldObj))
                    ThrowMissingItemError(itemInfo);

                if (oldObj.bExists)
                    continue;

                // Only type and name are copied from the source; id, comment, timestamp and
                // ownership are filled in by the builder.
                ItemInfo dstItemInfo = new ItemInfo();
                dstItemInfo.Type = itemInfo.Type;
                dstItemInfo.Name = itemInfo.Name;

                repObjBuilder.FillRepObject(
                    dstItemInfo, oldObj, itemInfo.Id, string.Empty, itemInfo.Comment, itemInfo.UtcTimeStamp);

                newItems.Add(dstItemInfo);

                mReplicatedDataInfo.CreatedItems++;
            }

            DataStoreFactory.GetBlockStore().SaveItems(
                mRepId, newItems, mReplicationLogEntryId, mProgress);
        }

        void ThrowMissingItemError(ItemInfo itemInfo)
        {
            mLog.ErrorFormat("Item {0} (id:{1}) doesn't exist!!!", itemInfo.Name, itemInfo.Id);
            throw new CmException("REPLICATION_ITEM_CANTBELINKED", itemInfo.Name, itemInfo.Id);
        }

        /// <summary>
        /// Reads and adjusts the package labels and hands translation and writing to LabelsWriter.
        /// </summary>
        void WriteLabels(RepObjectReplicated repObjBuilder)
        {
            IList labels = mPackageReader.ReadObjects(ObjectIndex.Labels);
            mTimestampAdjuster.Adjust(labels);
            mCommentAdjuster.Adjust(labels);

            LabelsWriter.WriteLabels(
                mRepId,
                labels,
                mObjectTranslator,
                mCsetTranslator,
                repObjBuilder,
                mReplicatedDataInfo,
                mProgress);
        }

        /// <summary>
        /// Creates new reviews and updates existing ones, skipping any whose record or target
        /// cannot be translated.
        /// </summary>
        private void WriteReviews(SeidTranslator seidTranslator)
        {
            IList reviews = mPackageReader.ReadObjects(ObjectIndex.Reviews);
            mTimestampAdjuster.Adjust(reviews);
            mCommentAdjuster.Adjust(reviews);

            List<ReviewInfo> pushedReviews = new List<ReviewInfo>();

            mProgress.SetTotal(reviews.Count);

            foreach (ReviewInfo reviewInfo in reviews)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher oldObject = GetSrcObj(reviewInfo.Id);

                if (PusherObjectOperator.IsNull(ref oldObject))
                {
                    mLog.ErrorFormat("Review {0} doesn't exist!!!", reviewInfo.Title);
                    continue;
                }

                if (oldObject.bExists)
                {
                    ReviewInfo repReviewInfo = DataQueryFactory.Get().GetReviewInfo(mRepId, oldObject.ObjectId);
                    // An existing review is updated only when the package copy was modified
                    // strictly later; equal timestamps leave it untouched.
                    if (repReviewInfo.UtcModifiedTimeStamp >= reviewInfo.UtcModifiedTimeStamp)
                        continue;
                }

                ReplicatedObjectInfoPusher repObjTarget = GetSrcObj(reviewInfo.TargetId);

                if (PusherObjectOperator.IsNull(ref repObjTarget))
                {
                    mLog.InfoFormat("Review target {0} doesn't exist!!!", reviewInfo.TargetId);
                    continue;
                }

                long reviewTargetId = repObjTarget.ObjectId;

                // Changeset targets are stored by destination changeset number rather than object
                // id; -1 from the lookup drops the review.
                if (reviewInfo.TargetType == ObjectType.ChangeSet)
                {
                    long cloudChangesetIdForChangesetTarget = GetChangesetIdForReviewTargetId(reviewInfo.TargetId, reviewTargetId);

                    // This should not happen, WriteReviews is after ReconcileChangeSets so all related revisions need to be reconciled for the cloud.
                    // Otherwise if it can not be resolved, most likely review info is wrong.
                    if (cloudChangesetIdForChangesetTarget == -1)
                        continue;

                    reviewTargetId = cloudChangesetIdForChangesetTarget;
                }

                SEID newAssigneeSeid = seidTranslator.GetDstSeid(reviewInfo.FIdAssignee);
                int intTargetType = (int)reviewInfo.TargetType;

                // The package ReviewInfo is changed in place so the notification below carries
                // destination ids.
                reviewInfo.TargetId = reviewTargetId;

                if (oldObject.bExists)
                {
                    reviewInfo.Id = oldObject.ObjectId;
                    DataStoreFactory.Get().UpdateReview(
                        mRepId,
                        reviewInfo.Id,
                        reviewInfo.Title,
                        reviewInfo.TargetId,
                        reviewInfo.StatusId,
                        newAssigneeSeid,
                        intTargetType,
                        reviewInfo.UtcModifiedTimeStamp);
                }
                else
                {
                    // A new review gets a destination id from the translator and an owner from the
                    // SEID translator.
                    long newReviewId = mObjectTranslator.GetDstObjectId(reviewInfo.Id, oldObject);

                    SEID newOwner = seidTranslator.GetDstProtectedRepObjOwner(oldObject.seidId);

                    reviewInfo.Id = newReviewId;
                    DataStoreFactory.Get().CreateReview(
                        mRepId,
                        reviewInfo.Id,
                        reviewInfo.Title,
                        reviewInfo.TargetId,
                        reviewInfo.StatusId,
                        newAssigneeSeid,
                        intTargetType,
                        reviewInfo.UtcTimeStamp,
                        mReplicationLogEntryId,
                        oldObject.GUID,
                        newOwner);
                }
                pushedReviews.Add(reviewInfo);
                // Updated and created reviews both count in CreatedReviews.
                mReplicatedDataInfo.CreatedReviews++;
            }
            // Sends the notification even when no review was pushed.
            WebSocketNotify.BranchesReviewsChanged(mRepId, pushedReviews);
        }

        /// <summary>
        /// Tries the changeset translator with the source object id first; if that yields -1 it
        /// looks up the changeset by the destination object id, and returns -1 when neither finds
        /// it.
        /// </summary>
        private long GetChangesetIdForReviewTargetId(long srcTargetId, long dstTargetId)
        {
            long csetReviewId = mCsetTranslator.GetDestinationChangesetIdFromSourceObjectId(srcTargetId);
            if (csetReviewId != -1)
                return csetReviewId;

            ChangesetInfo changesetInfo = DataQueryFactory.Get().FindChangesetByObjectId(mRepId, dstTargetId);

            if (changesetInfo == null)
            {
                mLog.InfoFormat("Review target {0} doesn't exist!!!", srcTargetId);
                return -1;
            }

            return changesetInfo.ChangesetId;
        }

        /// <summary>
        /// Writes review comments whose own record, review and revision all translate; any missing
        /// one logs and skips the comment.
        /// </summary>
        private void WriteReviewComments(SeidTranslator seidTranslator)
        {
            IList reviewComments = mPackageReader.ReadObjects(ObjectIndex.ReviewComments);
            mTimestampAdjuster.Adjust(reviewComments);
            mCommentAdjuster.Adjust(reviewComments);

            mProgress.SetTotal(reviewComments.Count);

            foreach (ReviewCommentInfo reviewCommentInfo in reviewComments)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher oldObject = GetSrcObj(reviewCommentInfo.Id);

                if (PusherObjectOperator.IsNull(ref oldObject))
                {
                    mLog.ErrorFormat("ReviewComment {0} doesn't exist!!!", reviewCommentInfo.Comment);
                    continue;
                }

                ReplicatedObjectInfoPusher reviewSrcObject = GetSrcObj(reviewCommentInfo.ReviewId);

                if (PusherObjectOperator.IsNull(ref reviewSrcObject))
                {
                    mLog.ErrorFormat("Review {0} doesn't exist!!!", reviewCommentInfo.ReviewId);
                    continue;
                }

                // The translator record already holds the destination object id of the review,
                // which is why no further translation is applied.
                long newReviewId = reviewSrcObject.ObjectId;

                ReplicatedObjectInfoPusher revisionSrcObject = GetSrcObj(reviewCommentInfo.RevisionId);

                if (PusherObjectOperator.IsNull(ref revisionSrcObject))
                {
                    mLog.ErrorFormat("Revision {0} doesn't exist!!!", reviewCommentInfo.RevisionId);
                    continue;
                }

                long newRevisionId = revisionSrcObject.ObjectId;

                if (oldObject.bExists)
                {
                    ReviewCommentInfo repReviewCommentInfo =
                        DataQueryFactory.Get().GetReviewCommentInfo(mRepId, oldObject.ObjectId);
                    // Unlike reviews, comments compare creation timestamps; only a strictly newer
                    // package copy rewrites the stored comment.
                    if (repReviewCommentInfo.UtcTimeStamp >= reviewCommentInfo.UtcTimeStamp)
                        continue;

                    DataStoreFactory.Get().UpdateReviewComment(mRepId,
                        oldObject.ObjectId,
                        newReviewId,
                        newRevisionId, reviewCommentInfo.LocationSpec,
                        reviewCommentInfo.Comment,
                        reviewCommentInfo.UtcTimeStamp);
                }
                else
                {
                    SEID newOwner = seidTranslator.GetDstProtectedRepObjOwner(oldObject.seidId);

                    DataStoreFactory.Get().CreateReviewComment(mRepId,
                        newReviewId,
                        newRevisionId,
                        reviewCommentInfo.LocationSpec,
                        reviewCommentInfo.Comment,
                        (ulong)reviewCommentInfo.UtcTimeStamp.Ticks,
                        mReplicationLogEntryId,
                        oldObject.GUID,
                        newOwner);
                }

                mReplicatedDataInfo.CreatedReviewComments++;
            }
        }

        /// <summary>
        /// Creates attributes that are not yet on the destination; existing ones are left as they
        /// are.
        /// </summary>
        void WriteAttributes(AclTranslator aclTranslator, SeidTranslator seidTranslator, long repAclId)
        {
            IList attributes = mPackageReader.ReadObjects(ObjectIndex.Attributes);
            mTimestampAdjuster.Adjust(attributes);
            mCommentAdjuster.Adjust(attributes);

            if (attributes == null)
                return;

            mProgress.SetTotal(attributes.Count);

            foreach (AttributeInfo attrInfo in attributes)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher oldObject = GetSrcObj(attrInfo.Id);

                if (PusherObjectOperator.IsNull(ref oldObject))
                {
                    mLog.ErrorFormat("Attribute {0} doesn't exist!!!", attrInfo.Name);
                    continue;
                }

                if (oldObject.bExists)
                    continue;

                long newAttrId = mObjectTranslator.GetDstObjectId(attrInfo.Id, oldObject);

                // Ids have been already translated
                Acl aclInfo = aclTranslator.GetAcl(oldObject.aclId);

                SEID newOwner = seidTranslator.GetDstProtectedRepObjOwner(oldObject.seidId);

                DataStoreFactory.Get().CreateAttribute(
                    mRepId,
                    newAttrId,
                    attrInfo.Name,
                    attrInfo.Comment,
                    (ulong)attrInfo.UtcTimeStamp.Ticks,
                    oldObject.GUID,
                    aclInfo == null ? repAclId : aclInfo.AclId,
                    newOwner,
                    mReplicationLogEntryId);

                mReplicatedDataInfo.CreatedAttributes++;
            }
        }

        /// <summary>
        /// Completes changesets marked by reconciliation, then writes package changesets with their
        /// references. Returns every changeset that is complete after the step and hands back the
        /// written ones through newChangesets.
        /// </summary>
        List<ChangesetInfo> WriteChangeSets(
            RepObjectReplicated repObjBuilder, out List<ChangesetInfo> newChangesets)
        {
            List<ChangesetInfo> completeChangesets = new List<ChangesetInfo>();

            if (mChangesetToComplete != null && mChangesetToComplete.Count != 0)
            {
                List<ChangesetInfo> completeCsets = SetChangesetsAsComplete(mChangesetToComplete);
                completeChangesets.AddRange(completeCsets);
            }

            // With no package changesets only pending references are saved, and newChangesets is
            // null.
            if (mChangesets == null || mChangesets.Count == 0)
            {
                if (mNewChangesetReferences != null && mNewChangesetReferences.Count > 0)
                {
                    mProgress.SetTotal(mNewChangesetReferences.Count);

                    DataStoreFactory.GetBlockStore().SaveReferences(
                        mRepId, mNewChangesetReferences, mProgress);

                    mNewChangesetReferences = null;
                }

                newChangesets = null;
                return completeChangesets;
            }

            mProgress.SetTotal(mChangesets.Count + mNewChangesetReferences.Count);

            List<RepObjectInfo> repObjs = new List<RepObjectInfo>();
            List<ChangesetInfo> changesetInfos = new List<ChangesetInfo>();
            List<ChangesetInfo> parentChangesetInfos = new List<ChangesetInfo>();

            foreach (ChangesetInfo changesetInfo in mChangesets)
            {
                ReplicatedObjectInfoPusher oldObj = GetSrcObj(changesetInfo.Id);

                ChangesetInfo newChangeset = new ChangesetInfo();
                // The destination changeset number comes from the translator built during
                // reconciliation.
                newChangeset.ChangesetId = mCsetTranslator.GetDestinationCsetIdFromSourceCsetId(
                    changesetInfo.ChangesetId);

                ReplicatedObjectInfoPusher oldBranch = GetSrcObj(changesetInfo.BranchId);
                if (PusherObjectOperator.IsNull(ref oldBranch))
                    ThrowMissingChangesetBranchError(changesetInfo);

                newChangeset.BranchId = oldBranch.ObjectId;

                ReplicatedObjectInfoPusher oldRootRev = GetSrcObj(changesetInfo.RootRevId);
                // A missing root revision aborts only for a complete changeset; an incomplete one
                // is stored with root -1.
                if (PusherObjectOperator.IsNull(ref oldRootRev))
                {
                    if (changesetInfo.bIsComplete)
                        ThrowMissingChangesetRootRevError(changesetInfo);

                    newChangeset.RootRevId = -1;
                }
                else
                {
                    newChangeset.RootRevId = oldRootRev.ObjectId;
                }

                newChangeset.bIsComplete = changesetInfo.bIsComplete;

                newChangeset.ParentId = mCsetTranslator.GetDestinationParentIdFromSourceObjectId(
                    changesetInfo.ParentId);

                repObjBuilder.FillRepObject(
                    newChangeset, oldObj, changesetInfo.Id,
                    string.Empty, changesetInfo.Comment, changesetInfo.UtcTimeStamp);

                changesetInfos.Add(newChangeset);

                // Changesets whose record says a reference row exists are also passed to the
                // reference fix-ups so those references point to the real changeset.
                if (oldObj.bExistsReference)
                {
                    repObjs.Add(newChangeset);
                    parentChangesetInfos.Add(newChangeset);
                }

                mReplicatedDataInfo.CreatedChangesets++;
            }

            // The total is recomputed from the batch sizes: with 10 references, 100 changesets and
            // 5 of them replacing references, it becomes 10 + 100 + 100 + 5 + 5 = 220.
            mProgress.SetTotal(mNewChangesetReferences.Count +
                changesetInfos.Count + changesetInfos.Count + repObjs.Count + parentChangesetInfos.Count);

            // References are saved before the changesets, and the fix-ups run after both are
            // stored.
            DataStoreFactory.GetBlockStore().SaveReferences(
                mRepId, mNewChangesetReferences, mProgress);

            DataStoreFactory.GetBlockStore().SaveChangesets(
                mRepId, changesetInfos, repObjs, repObjBuilder.ReplicationLogId, mProgress);

            DataStoreFactory.GetBlockStore().FixReferences(
                mRepId, repObjs, ObjectType.ChangeSet, mReplicationLogEntryId, mProgress);

            DataStoreFactory.GetBlockStore().FixParentCsetReferences(
                mRepId, parentChangesetInfos, mProgress);

            UpdateChangesetZeroDateIfNeeded(
                changesetInfos);

            // Complete changesets from this batch are appended to those completed from the pending
            // list.
            foreach (ChangesetInfo csInfo in changesetInfos)
            {
                if (csInfo.bIsComplete)
                    completeChangesets.Add(csInfo);
            }

            // These fields are released once written; a later call sees null and takes the early
            // path.
            mNewChangesetReferences = null;
            mChangesets = null;
            mChangesetToComplete = null;
            newChangesets = changesetInfos;

            return completeChangesets;
        }

        /// <summary>
        /// If any new changeset is older than changeset 0, resets the repository date to one second
        /// before the oldest. With changeset 0 at 10:00:00 and the oldest new one at 09:30:15, the
        /// date becomes 09:30:14; if none is older, nothing is written.
        /// </summary>
        void UpdateChangesetZeroDateIfNeeded(List<ChangesetInfo> newCsets)
        {
            if (newCsets.Count == 0)
                return;

            ChangesetInfo currentCset = DataQueryFactory.Get().FindChangesetByNumber(mRepId, 0);
            if (currentCset == null)
                return;

            /*
             * This is a workaround. The issue is that to find the first changeset
             * we use a datetime with precision in seconds (because MySql doesn't have
             * datetime with ticks).  We decrease the timestamp by one second in order
             * to make sure that the pushed changesets will appear in the database later
             * than the first changeset.
             */

            DateTime newZeroUtcTimestamp = currentCset.UtcTimeStamp;

            foreach (ChangesetInfo csInfo in newCsets)
            {
                if (csInfo.UtcTimeStamp < newZeroUtcTimestamp)
                    newZeroUtcTimestamp = csInfo.UtcTimeStamp;
            }

            if (newZeroUtcTimestamp == currentCset.UtcTimeStamp)
                return;

            DateTime zeroDateTime = newZeroUtcTimestamp.AddSeconds(-1);

            RepositoryStoreFactory.Get().ResetRepositoryDate(mRepId, zeroDateTime);
        }

        /// <summary>
        /// The GUID in the message is empty when the changeset id has no translator record.
        /// </summary>
        void ThrowMissingChangesetBranchError(ChangesetInfo csInfo)
        {
            string guid = GetObjectIdGuidForError(csInfo.Id);
            mLog.ErrorFormat(
                    "Changeset branch {0} doesn't exist!!!The changeset {1} (guid:{2}) can't be linked",
                    csInfo.BranchId, csInfo.ChangesetId, guid);
            throw new CmException(
                "REPLICATION_CSET_BRANCH_CANTBELINKED", csInfo.BranchId, csInfo.ChangesetId, guid);
        }

        void ThrowMissingChangesetRootRevError(ChangesetInfo csInfo)
        {
            string guid = GetObjectIdGuidForError(csInfo.Id);
            mLog.ErrorFormat(
                "Changeset root revision {0} doesn't exist!!!The changeset {1} (guid:{2}) can't be linked",
                csInfo.RootRevId, csInfo.ChangesetId, guid);

            throw new CmException(
                "REPLICATION_CSET_ROOTREV_CANTBELINKED", csInfo.RootRevId, csInfo.ChangesetId, guid);
        }

        /// <summary>
        /// Marks existing destination changesets as complete with their translated parent and root
        /// revision. Changesets with no destination number are logged and skipped.
        /// </summary>
        List<ChangesetInfo> SetChangesetsAsComplete(Dictionary<long, ChangesetInfo> changesetsToComplete)
        {
            Dictionary<long, long> translatedIdCsets = new Dictionary<long, long>();
            List<long> translatedIds = new List<long>();

            foreach (long srcCsetId in changesetsToComplete.Keys)
            {
                long dstChangesetId = mCsetTranslator.GetDestinationCsetIdFromSourceCsetId(srcCsetId);

                if (dstChangesetId == -1)
                {
                    mLog.ErrorFormat(
                        "The src cs:{0} wasn't translated and it couldnot be set as complete in destination.",
                        srcCsetId);
                    continue;
                }

                // Keys are destination numbers and values source numbers; two source numbers
                // mapping to the same destination number make Dictionary.Add throw.
                translatedIdCsets.Add(dstChangesetId, srcCsetId);
                translatedIds.Add(dstChangesetId);
            }

            List<ChangesetInfo> destChangesetInfos = DataQueryFactory.Get().FindChangesetsByNumber(mRepId, translatedIds);

            List<ChangesetInfo> completedChangesets = new List<ChangesetInfo>();

            foreach (ChangesetInfo csInfo in destChangesetInfos)
            {
                // The lookup by destination number must run after the null check, because the
                // dictionary index is keyed by csInfo.ChangesetId.
                if (csInfo == null)
                {
                    mLog.Error("Trying to complete a non existing changeset");
                    continue;
                }

                long objId = translatedIdCsets[csInfo.ChangesetId];

                // A destination changeset that is already complete with a parent and a root
                // revision is left as it is.
                if (csInfo.bIsComplete && csInfo.ParentId > 0 && csInfo.RootRevId > 0)
                    continue;

                ChangesetInfo newCsInfo = new ChangesetInfo();
                newCsInfo.Id = csInfo.Id;
                newCsInfo.ChangesetId = csInfo.ChangesetId;
                newCsInfo.BranchId = csInfo.BranchId;
                newCsInfo.bIsComplete = true;

                // The parent is resolved from the source child changeset number held in objId.
                newCsInfo.ParentId = mCsetTranslator.GetDestinationParentIdFromSourceChildChangesetId(objId);

                ChangesetInfo changesetInfo = changesetsToComplete[objId];
                ReplicatedObjectInfoPusher oldRootRev = GetSrcObj(changesetInfo.RootRevId);

                // Check csInfo.RootRevId only. Note that changesetInfo.RootRevId is the src rootrevid, not the destination one
                if (csInfo.RootRevId == -1 && PusherObjectOperator.IsNull(ref oldRootRev))
                    ThrowMissingChangesetRootRevError(csInfo);

                // Uses the translated source root revision when it exists, otherwise keeps the
                // root revision already stored on the destination.
                newCsInfo.RootRevId = PusherObjectOperator.IsNull(ref oldRootRev) ? csInfo.RootRevId : oldRootRev.ObjectId;

                completedChangesets.Add(newCsInfo);

                DataStoreFactory.Get().UpdateChangesetAsComplete(mRepId, newCsInfo.Id, newCsInfo.RootRevId);
            }

            return completedChangesets;
        }

        /// <summary>
        /// Translates directory and file revision ids of each child and writes the batch to the
        /// cloud pusher when there is one, otherwise to the block store. A directory revision with
        /// no translator record stops the push.
        /// </summary>
        void WriteChildren(IList packageChildren, CloudTreesPusher cloudTreePusher)
        {
            if (packageChildren == null || (packageChildren.Count == 0))
                return;

            List<ChildItem> childItems = new List<ChildItem>();

            foreach (ChildItem child in packageChildren)
            {
                ReplicatedObjectInfoPusher revDirInfo = GetSrcObj(child.DirectoryRevisionId);

                if (PusherObjectOperator.IsNull(ref revDirInfo))
                    ThrowMissingDirectoryRevisionError(child);

                // Outside the cloud, children of a directory revision that already exists are not
                // written again; in the cloud they are always sent to the tree pusher.
                if (revDirInfo.bExists && cloudTreePusher == null)
                    continue;

                // The file revision's destination id is calculated first so the lookup below
                // returns a translated record.
                CalculateObjectId(child.FileRevisionId);

                ReplicatedObjectInfoPusher revFileInfo = GetSrcObj(child.FileRevisionId);

                ChildItem childToBePushed =
                    GetChildToPush(child, revDirInfo.ObjectId, revFileInfo.ObjectId);

                childItems.Add(childToBePushed);
            }

            if (cloudTreePusher != null)
            {
                cloudTreePusher.WriteChildren(childItems);
                return;
            }

            DataStoreFactory.GetBlockStore().SaveChildItems(mRepId, childItems, mProgress);
        }

        void ThrowMissingDirectoryRevisionError(ChildItem child)
        {
            mLog.ErrorFormat("Can't find a revision for directory {0} reconciling children. Aborting",
                child.DirectoryRevisionId);

            throw new CmException("REPLICATION_DIR_REV_CANTBELINKED",
                child.DirectoryRevisionId);
        }

        /// <summary>
        /// Xlink children are rebuilt from their xlink data and the directory id only; other
        /// children keep name, directory revision and file revision. Both keep the FS protection
        /// and directory flag.
        /// </summary>
        ChildItem GetChildToPush(ChildItem child, long dirRevId, long revId)
        {
            ChildItem newChildItem;

            if (ChildXlink.IsChildXlinkInfo(child))
                newChildItem = new ChildXlink(ChildXlink.GetXlink(child), dirRevId, child.ItemFSProtection);
            else
                newChildItem = new ChildItem(child.Name, dirRevId, revId, child.ItemFSProtection);

            newChildItem.IsDirectory = child.IsDirectory;

            return newChildItem;
        }

        /// <summary>
        /// Creates move realizations not yet on the destination, skipping ones whose source
        /// directory, destination directory or item cannot be translated or is a reference that
        /// does not exist.
        /// </summary>
        void WriteMoveRealizations(SeidTranslator seidTranslator)
        {
            IList moveRealizations = mPackageReader.ReadObjects(ObjectIndex.MoveReals);

            if (moveRealizations == null)
                return;

            mProgress.SetTotal(moveRealizations.Count);

            foreach (ReplicatedMoveRealization moveRealization in moveRealizations)
            {
                mProgress.Increment();

                bool bRemovedRealization = IsRemovedRealization(moveRealization);

                ReplicatedObjectInfoPusher replicatedObjInfo = GetSrcObj(moveRealization.Id);
                if (PusherObjectOperator.IsNull(ref replicatedObjInfo))
                {
                    mLog.ErrorFormat("MoveRealization {0} doesn't exist!!!", moveRealization.Id);
                    continue;
                }

                if (replicatedObjInfo.bExists)
                    continue;

                ReplicatedObjectInfoPusher srcRevDirObjInfo = GetSrcObj(moveRealization.SrcDirRevId);
                if (PusherObjectOperator.IsNull(ref srcRevDirObjInfo))
                {
                    mLog.ErrorFormat(
                        "MoveRealizationSource {0} doesn't exist!!!",
                        moveRealization.SrcDirRevId);
                    continue;
                }

                if (srcRevDirObjInfo.bIsReference && !srcRevDirObjInfo.bExists)
                {
                    mLog.InfoFormat(
                        "The srcdirrevid object refereced by moverealization {0} doesn't exist. Skipping moverealization",
                        moveRealization.Id);

                    continue;
                }

                // A removed realization has no destination directory, and -1 is stored in its
                // place below.
                ReplicatedObjectInfoPusher dstRevDirObjInfo = new ReplicatedObjectInfoPusher();

                if (!bRemovedRealization)
                {
                    dstRevDirObjInfo = GetSrcObj(moveRealization.DstDirRevId);
                    if (PusherObjectOperator.IsNull(ref dstRevDirObjInfo))
                    {
                        mLog.ErrorFormat(
                            "MoveRealizationDestination {0} doesn't exist!!!",
                            moveRealization.DstDirRevId);
                        continue;
                    }

                    if (dstRevDirObjInfo.bIsReference && !dstRevDirObjInfo.bExists)
                    {
                        mLog.InfoFormat(
                            "The dstdirrevid object refereced by moverealization {0} doesn't exist. Skipping moverealization",
                            moveRealization.Id);

                        continue;
                    }
                }

                ReplicatedObjectInfoPusher itemObjInfo = GetSrcObj(moveRealization.ItemId);
                if (PusherObjectOperator.IsNull(ref itemObjInfo))
                {
                    mLog.ErrorFormat(
                        "The item {0} for move realization {1} doesn't exist.Skipping moverealization.",
                        moveRealization.ItemId,
                        moveRealization.ItemId);

                    continue;
                }

                if (itemObjInfo.bIsReference && !itemObjInfo.bExists)
                {
                    mLog.InfoFormat(
                        "The itemid object refereced by moverealization {0} doesn't exist. Skipping moverealization",
                        moveRealization.Id);
                    continue;
                }

                SEID protection = seidTranslator.GetDstProtectedRepObjOwner(replicatedObjInfo.seidId);

                DataStoreFactory.Get().CreateMoveRealization(
                    mRepId,
                    itemObjInfo.ObjectId,
                    moveRealization.SrcCMPath,
                    srcRevDirObjInfo.ObjectId,
                    moveRealization.DstCMPath,
                    bRemovedRealization ? -1 : dstRevDirObjInfo.ObjectId,
                    (ulong)moveRealization.UtcTimeStamp.Ticks,
                    replicatedObjInfo.GUID,
                    protection);

                mReplicatedDataInfo.CreatedMoveReals++;
            }
        }

        /// <summary>
        /// A destination directory revision id of -1 marks the move as a removal.
        /// </summary>
        private bool IsRemovedRealization(ReplicatedMoveRealization mvReal)
        {
            // Since replication protocol v3
            if (mvReal.DstDirRevId == -1)
                return true;

            // Older repository
            return false;
        }

        /// <summary>
        /// Returns -1 when the object has no translator record, otherwise its destination object
        /// id.
        /// </summary>
        long TranslateId(long objId)
        {
            ReplicatedObjectInfoPusher linkSrcRepInfo = GetSrcObj(objId);
            if (PusherObjectOperator.IsNull(ref linkSrcRepInfo))
                return -1;

            return linkSrcRepInfo.ObjectId;
        }

        /// <summary>
        /// Creates new attribute realizations and updates existing ones whose package timestamp is
        /// strictly newer, then notifies about all pushed ones.
        /// </summary>
        void WriteAttributeRealizations(SeidTranslator seidTranslator)
        {
            IList attributeRealizations = mPackageReader.ReadObjects(ObjectIndex.AttributeReals);
            mTimestampAdjuster.Adjust(attributeRealizations);
            mCommentAdjuster.Adjust(attributeRealizations);

            if (attributeRealizations == null)
                return;

            mProgress.SetTotal(attributeRealizations.Count);

            var pushedAttRealizations = new List<ReplicatedAttributeRealization>();

            foreach (ReplicatedAttributeRealization attReal in attributeRealizations)
            {
                mProgress.Increment();

                ReplicatedObjectInfoPusher attReplInfo = GetSrcObj(attReal.Id);
                if (PusherObjectOperator.IsNull(ref attReplInfo))
                {
                    mLog.ErrorFormat("AttributeRealization {0} doesn't exist!!!", attReal.Id);
                    continue;
                }

                if (attReplInfo.bExists)
                {
                    AttributeRealizationInfo repAttReal =
                        DataQueryFactory.Get().GetAttributeRealizationInfo(mRepId, attReplInfo.ObjectId);

                    // An existing realization is rewritten only when the package copy is
                    // strictly newer.
                    if (repAttReal.UtcTimeStamp >= attReal.UtcTimeStamp)
                        continue;

                    DataStoreFactory.Get().UpdateAttributeRealization(
                        mRepId,
                        repAttReal.Id,
                        attReal.Value,
                        attReal.UtcTimeStamp);

                    // Updates count as created realizations and are included in the notification.
                    mReplicatedDataInfo.CreatedAttributeReals += 1;
                    pushedAttRealizations.Add(attReal);

                    continue;
                }

                ReplicatedObjectInfoPusher atSrcObjInfo = GetSrcObj(attReal.SourceObject);
                if (PusherObjectOperator.IsNull(ref atSrcObjInfo))
                {
                    mLog.ErrorFormat("AttributeRealizationSource {0} doesn't exist!!!", attReal.SourceObject);
                    continue;
                }

                // Realizations on objects that are only references missing on the destination are
                // skipped.
                if (atSrcObjInfo.bIsReference && !atSrcObjInfo.bExists)
                {
                    mLog.InfoFormat("Skipping attribute realization applied to {0} because it doesn't exist on destination. Value {1}",
                       atSrcObjInfo.GUID, attReal.Value);

                    continue;
                }

                ReplicatedObjectInfoPusher attrSrcObjInfo = GetSrcObj(attReal.AttributeId);

                if (PusherObjectOperator.IsNull(ref attrSrcObjInfo))
                {
                    mLog.ErrorFormat("AttributeRealization (Attribute) {0} doesn't exist!!!", attReal.AttributeId);
                    continue;
                }

                SEID protection = seidTranslator.GetDstProtectedRepObjOwner(attReplInfo.seidId);

                DataStoreFactory.Get().CreateAttributeRealization(
                    mRepId,
                    attrSrcObjInfo.ObjectId,
                    atSrcObjInfo.ObjectId,
                    attReal.Value,
                    (ulong)attReal.UtcTimeStamp.Ticks,
                    attReplInfo.GUID,
                    protection,
                    mReplicationLogEntryId);

                mReplicatedDataInfo.CreatedAttributeReals += 1;
                pushedAttRealizations.Add(attReal);
            }

            WebSocketNotify.BranchesAttributesChanged(mRepId, pushedAttRealizations, mObjectTranslator);
        }

        /// <summary>
        /// Creates or merges package ACLs into the destination after fixing their creator,
        /// inheritance and entries.
        /// </summary>
        void WriteACLs(AclTranslator aclTranslator)
        {
            if (mAcls == null)
                return;

            mProgress.SetTotal(mAcls.Count);

            foreach (Acl acl in mAcls)
            {
                mProgress.Increment();

                // ACL id 0 is not written.
                if (acl.AclId == 0)
                    continue;

                // ACLs created by the replicated repository itself are not written.
                if ((acl.CreatorObject as SOTReplicatedRepository) != null)
                    continue;

                SOTReplicatedRepObject creatorObject = acl.CreatorObject as SOTReplicatedRepObject;
                if (creatorObject != null)
                {
                    long creator = creatorObject.ObjId;
                    // The creator object id is replaced by its destination object id within this
                    // repository.
                    acl.CreatorObject = new SOTRepObject(mRepId, GetSrcObj(creator).ObjectId);
                }

                TranslateACLInheritance(acl, aclTranslator);

                // An ACL listed by reconciliation is merged with the stored one; if reading the
                // stored ACL throws or gives null, it is created instead.
                bool bUpdate = mAclsToMerge[acl.AclId] != null;

                if (bUpdate)
                {
                    Acl cmAcl = null;
                    try
                    {
                        cmAcl = GetRepAcl(mRepId, acl);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("Error processing ACL {0}. {1}", acl.AclId, ex.Message);
                        cmAcl = null;
                    }

                    if (cmAcl == null)
                        bUpdate = false;
                    else
                        acl.Merge(cmAcl);
                }

                // An ACL with no entries and no inheritance is given a single inheritance entry
                // pointing to the repository ACL.
                if ((acl.Entries == null || acl.Entries.Length == 0)
                    && (acl.Inheritance == null || acl.Inheritance.Length == 0))
                {
                    acl.Inheritance = new AclInheritanceEntry[1];
                    acl.Inheritance[0] = new AclInheritanceEntry();
                    acl.Inheritance[0].AclId = DataQueryFactory.GetAclQuery().GetRepositoryAcl(mRepId).AclId;
                    mLog.InfoFormat("ACL Id {0} was empty, make it inherit from the repository", acl.AclId);
                }

                // Duplicate entries are removed after merging, since merging may add entries equal
                // to existing ones.
                acl.Entries = CleanDuplicatedAclEntries(acl.Entries);

                if (bUpdate)
                {
                    DataStoreFactory.GetAclStore().UpdateAcl(acl);
                }
                else
                {
                    DataStoreFactory.GetAclStore().CreateAcl(acl);
                    mReplicatedDataInfo.CreatedACLs++;
                }
            }
        }

        /// <summary>
        /// Two entries are equal when their SEID data and all four permission fields match; the
        /// hash uses only the SEID data, so entries with the same SEID share a hash, and a null
        /// SEID or data hashes to 0.
        /// </summary>
        private class AclEntryEqualityComparer : IEqualityComparer<AclEntry>
        {
            internal static AclEntryEqualityComparer Instance =
                new AclEntryEqualityComparer();

            bool IEqualityComparer<AclEntry>.Equals(AclEntry x, AclEntry y)
            {
                return EqualsSeids(x.Seid, y.Seid) &&
                    x.Perm.Granted == y.Perm.Granted &&
                    x.Perm.OverrideGranted == y.Perm.OverrideGranted &&
                    x.Perm.Denied == y.Perm.Denied &&
                    x.Perm.OverrideDenied == y.Perm.OverrideDenied;
            }

            static bool EqualsSeids(SEID x, SEID y)
            {
                if (x != null && y  != null)
                    return x.Data == y.Data;

                if (x == null && y == null)
                    return true;

                return false;
            }

            int IEqualityComparer<AclEntry>.GetHashCode(AclEntry obj)
            {
                if (obj.Seid != null && obj.Seid.Data != null)
                    return obj.Seid.Data.GetHashCode();

                return 0;
            }
        }
        /// <summary>
        /// Distinct keeps the first of equal entries in order: [a, b, a] becomes [a, b]. Null or
        /// empty arrays are returned unchanged.
        /// </summary>
        static AclEntry[] CleanDuplicatedAclEntries(AclEntry[] entries)
        {
            if (entries == null || entries.Length < 1)
                return entries;

            return entries.Distinct(AclEntryEqualityComparer.Instance).ToArray();
        }

        /// <summary>
        /// Replaces each inherited source ACL id with its destination id and drops entries with no
        /// translation; entries with id 0 stay untouched.
        /// </summary>
        void TranslateACLInheritance(Acl acl, AclTranslator aclTranslator)
        {
            if (acl.Inheritance == null)
                return;

            // The acl.Inheritance array is the actual array in the serialized hashtable.
            // To avoid modifying that array, convert the array to an ArrayList and operate over
            // the ArrayList instead.
            ArrayList inheritanceEntries = new ArrayList(acl.Inheritance);
            // Iterating from the end keeps RemoveAt from shifting entries that are still to be
            // visited.
            for (int i = (inheritanceEntries.Count - 1); i >= 0; i--)
            {
                AclInheritanceEntry inheritance = (AclInheritanceEntry)inheritanceEntries[i];
                if (inheritance.AclId == 0)
                    continue;

                Acl newAclInfo = aclTranslator.GetAcl(inheritance.AclId);

                if (newAclInfo != null)
                    inheritance.AclId = newAclInfo.AclId;
                else
                {
                    mLog.InfoFormat("Removing inheritance entry {0} on ACL {1}",
                        inheritance.AclId, acl.AclId);
                    inheritanceEntries.RemoveAt(i);
                }
            }

            acl.Inheritance = (AclInheritanceEntry[])inheritanceEntries.ToArray(typeof(AclInheritanceEntry));
        }

        /// <summary>
        /// Translates the revisions read by ProcessTrees and saves the new ones with their
        /// references. Returns all translated revisions, including existing ones on cloud servers.
        /// </summary>
        List<RevisionInfo> WriteRevs(
            ReferenceBuilder referenceBuilder,
            RepObjectReplicated repObjBuilder,
            SeidTranslator seidTranslator)
        {
            int t0 = Environment.TickCount;

            mProgress.SetTotal(mRevs.Count * 3);

            List<RepObjectInfo> repObjInfos = new List<RepObjectInfo>();
            List<DataObjectBase> newReferences = new List<DataObjectBase>();
            List<RevisionInfo> newRevs = new List<RevisionInfo>();

            List<RevisionInfo> parentRevisions = new List<RevisionInfo>();

            foreach (RevisionInfo revInfo in mRevs)
            {
                ReplicatedObjectInfoPusher oldObj = GetSrcObj(revInfo.Id);

                // Outside the cloud an existing revision needs no work; on cloud servers it is
                // still translated for the partial trees.
                if (oldObj.bExists && !ServerConf.Get().IsCloud1())
                {
                    mProgress.Increment();
                    continue;
                }

                ReplicatedObjectInfoPusher oldBranch = GetSrcObj(revInfo.BranchId);

                long newBranchId = oldBranch.ObjectId;

                RevisionInfo newRevInfo = new RevisionInfo();
                newRevInfo.BranchId = newBranchId;

                // A revision whose item or changeset cannot be translated stops the push.
                newRevInfo.ItemId = TranslateId(revInfo.ItemId);
                if (newRevInfo.ItemId == -1)
                    ThrowMissingRevisionItemError(revInfo);

                long csetId = mCsetTranslator.GetDestinationCsetIdFromSourceCsetId(revInfo.Changeset);

                if (csetId == -1)
                    ThrowMissingRevisionChangesetError(revInfo);

                newRevInfo.Changeset = csetId;

                // May add a new parent reference to newReferences, saved below.
                newRevInfo.ParentId = GetParentId(revInfo, newReferences, referenceBuilder);
                newRevInfo.Hash = revInfo.Hash;
                newRevInfo.Size = revInfo.Size;
                newRevInfo.Type = revInfo.Type;

                parentRevisions.Add(newRevInfo);

                if (oldObj.bExists)
                {
                    if (ServerConf.Get().IsCloud1())
                    {
                        // FAST REPLICATION
                        // Extend replicated revision with metadata needed on the destination for building the tree copy in one transaction
                        // If FAST REPLICATION is removed, revision owners should not be retrieved, destination MySQL datalayer
                        // will assign rev owners in the same way as cloud.
                        newRevInfo.Owner = seidTranslator.GetDstProtectedRevisionOwner(oldObj.seidId, revInfo.Changeset);

                        // Use timestamp from metadata as revision UTC timestamp, ignoring in SaveRevision the creation of new rev timestamps
                        newRevInfo.UtcTimeStamp = revInfo.UtcTimeStamp;
                    }
                    newRevInfo.Id = oldObj.ObjectId;
                    mProgress.Increment();
                    continue;
                }

                // Only new non-directory revisions are recorded for GetSrcFileRevisions and
                // GetPushedFiles.
                if (newRevInfo.Type != EnumRevisionType.enDirectory)
                    mPushedSrcFileRevisionsBySrcId.Add(revInfo.Id, revInfo);

                repObjBuilder.FillRevisionRepObject(
                    newRevInfo,
                    oldObj,
                    revInfo.Id,
                    revInfo.Comment,
                    revInfo.UtcTimeStamp,
                    revInfo.Changeset);

                newRevs.Add(newRevInfo);

                if (oldObj.bExistsReference)
                    repObjInfos.Add(newRevInfo);

                mReplicatedDataInfo.CreatedRevs++;
                mProgress.Increment();
            }

            // The total is rebuilt for the writes below: with 100 revisions, 60 new, 4 replacing
            // references and 3 new references it becomes 100 + 120 + 8 + 3 = 231.
            mProgress.UpdateTotal(mRevs.Count + newRevs.Count * 2 + repObjInfos.Count * 2 + newReferences.Count);

            mLog.InfoFormat("WriteRevs, time calculating data {0} ms, now going to write!",
               Environment.TickCount - t0);

            // References are saved and fixed, parent references repointed, and only then are
            // revisions saved.
            DataStoreFactory.GetBlockStore().SaveReferences(
                mRepId, newReferences, mProgress);

            DataStoreFactory.GetBlockStore().FixReferences(
                mRepId, repObjInfos, ObjectType.Revision, mReplicationLogEntryId, mProgress);

            // These are the destination ids of revisions that replace existing references.
            var newParentIds = new List<long>(repObjInfos.Count);
            foreach (RepObjectInfo repObjInfo in repObjInfos)
                newParentIds.Add(repObjInfo.Id);

            DataStoreFactory.GetBlockStore().FixParentRevReferences(
                mRepId, newParentIds, mProgress);

            DataStoreFactory.GetBlockStore().SaveRevisions(
                mRepId, newRevs, repObjInfos, mReplicationLogEntryId, mProgress);

            return parentRevisions;
        }

        /// <summary>
        /// Returns -1 for no parent or an untranslatable parent, the destination id for an existing
        /// parent, a reference or a non-reference object. Otherwise it creates a parent reference
        /// and returns its id negated.
        /// </summary>
        long GetParentId(RevisionInfo revInfo, List<DataObjectBase> newReferences, ReferenceBuilder referenceBuilder)
        {
            if (revInfo.ParentId == -1)
                return -1;

            ReplicatedObjectInfoPusher parentRevInfo = GetSrcObj(revInfo.ParentId);

            if (PusherObjectOperator.IsNull(ref parentRevInfo))
            {
                LogMissingRevisionParentError(revInfo);
                return -1;
            }

            if (parentRevInfo.bExists)
                return parentRevInfo.ObjectId;

            if (parentRevInfo.bExistsReference || !parentRevInfo.bIsReference)
                return parentRevInfo.ObjectId;

            DataObjectBase refForParent = referenceBuilder.CreateReference(parentRevInfo);
            newReferences.Add(refForParent);

            // The translator record is updated so later revisions with the same parent reuse this
            // reference instead of creating another.
            parentRevInfo.ObjectId = refForParent.ObjId;
            parentRevInfo.bExistsReference = true;
            mObjectTranslator.Add(revInfo.ParentId, parentRevInfo);

            // NOTE: don't remove the - sign. Consult the datalayer if this Id belongs to
            // the parent references table.
            return -parentRevInfo.ObjectId;
        }

        void LogMissingRevisionParentError(RevisionInfo revInfo)
        {
            string guid = GetObjectIdGuidForError(revInfo.Id);
            mLog.ErrorFormat(
                "The parent revision {0} for source revision {1} (guid:{2}) can't be translated. " +
                "The revision {1} is replicated without parent.",
                revInfo.ParentId, revInfo.Id, guid);
        }

        void ThrowMissingRevisionChangesetError(RevisionInfo revInfo)
        {
            string guid = GetObjectIdGuidForError(revInfo.Id);
            mLog.ErrorFormat(
                "The changeset {0} for source revision {1} (guid:{2}) can't be translated." +
                "The revision can't be replicated. Replication aborted",
                revInfo.Changeset, revInfo.Id, guid);
            throw new CmException(
                "REPLICATION_REV_CSET_CANTBELINKED", revInfo.Changeset, revInfo.Id, guid);
        }

        /// <summary>
        /// Passes the record by ref, so the operator may change the caller's variable.
        /// </summary>
        bool IsNull(ref ReplicatedObjectInfoPusher obj)
        {
            return PusherObjectOperator.IsNull(ref obj);
        }

        void ThrowMissingRevisionItemError(RevisionInfo revInfo)
        {
            string guid = GetObjectIdGuidForError(revInfo.Id);
            mLog.ErrorFormat(
                "The item {0} for source revision {1} (guid:{2}) can't be translated." +
                "The revision can't be replicated. Replication aborted",
                revInfo.ItemId, revInfo.Id, guid);

            throw new CmException(
                "REPLICATION_REV_ITEM_CANTBELINKED", revInfo.ItemId, revInfo.Id, guid);
        }

        /// <summary>
        /// Gives an empty string when the object has no translator record, so error messages can
        /// still be built.
        /// </summary>
        string GetObjectIdGuidForError(long objId)
        {
            ReplicatedObjectInfoPusher oldObj = GetSrcObj(objId);

            if (PusherObjectOperator.IsNull(ref oldObj))
                return string.Empty;

            return oldObj.GUID.ToString();
        }

        /// <summary>
        /// Saves or reuses the replication source and writes a log row owned by the calling user;
        /// its id becomes mReplicationLogEntryId.
        /// </summary>
        void WriteReplicationInfo()
        {
            ReplicationSourceInfo source = SaveReplicationSource(mReplicationInfo.Source);

            ReplicationLog log = new ReplicationLog();
            log.FidReplicationSource = source.Id;
            log.Owner = CmCallContext.Current.GetUser();
            log.bPackage = mReplicationInfo.bPackage;

            DataStoreFactory.Get().SaveReplicationLog(mRepId, log);
            mReplicationLogEntryId = log.ObjId;
        }

        /// <summary>
        /// Returns the stored source unchanged when it matches; otherwise saves it with ObjId -1
        /// for a new source or the stored id for an update, and returns info filled from the saved
        /// values.
        /// </summary>
        ReplicationSourceInfo SaveReplicationSource(ReplicationSourceInfo source)
        {
            ReplicationSourceInfo info = DataQueryFactory.Get().GetReplicationSourceInfo(mRepId, source.GUID);

            if (!IsReplicationSourceChanged(source, info))
                return info;

            ReplicationSource replSource = new ReplicationSource();
            replSource.ObjId = info == null ? -1 : info.Id;
            replSource.GUID = source.GUID;
            replSource.Server = source.Server;
            replSource.Repository = source.RepositoryName;

            DataStoreFactory.Get().SaveReplicationSource(mRepId, replSource);

            if (info == null)
                info = new ReplicationSourceInfo();

            info.Id = replSource.ObjId;
            info.GUID = replSource.GUID;
            info.RepositoryName = replSource.Repository;
            info.Server = replSource.Server;
            return info;
        }

        /// <summary>
        /// A source counts as changed when none is stored, the GUID differs, or server or
        /// repository name differ.
        /// </summary>
        bool IsReplicationSourceChanged(ReplicationSourceInfo source, ReplicationSourceInfo storedSource)
        {
            if (storedSource == null)
                return true;

            if (storedSource.GUID != source.GUID)
                return true;

            return (storedSource.Server != source.Server ||
                storedSource.RepositoryName != source.RepositoryName);
        }



        /// <summary>
        /// Requires mObjectTranslator, which is null until CheckDuplicatedGuidsAndBuildHashes runs.
        /// </summary>
        ReplicatedObjectInfoPusher GetSrcObj(long objId)
        {
            return mObjectTranslator.GetSrcObj(objId);
        }

        /// <summary>
        /// Logs the milliseconds elapsed since the given TickCount value.
        /// </summary>
        private void LogTime(string s, int ini)
        {
            mLog.InfoFormat(s, Environment.TickCount - ini);
        }

        /// <summary>
        /// Returns a clone of the stored ACL rather than the query's own instance.
        /// </summary>
        Acl GetRepAcl(RepId repId, Acl acl)
        {
            var repAcl = DataQueryFactory.GetAclQuery().GetRepAcl(repId, acl.AclId);
            return (Acl)repAcl.Clone();
        }

        /// <summary>
        /// 2 × 3600 × 1000 = 7200000 ms.
        /// </summary>
        const int ExtendedTransactionTimeoutMs = 2 * 3600 * 1000; // 2 hours in ms

        RepId mRepId;

        TimestampAdjuster mTimestampAdjuster;
        CommentAdjuster mCommentAdjuster;

        long mReplicationLogEntryId;

        Codice.CM.Common.Replication.ReplicationOperationInfo mReplicationInfo;
        ReplicationOperationBasicInfo mReplicationOperationBasicInfo;

        PackageReader mPackageReader;
        /// <summary>
        /// Counters incremented by every stage and attached to the status at PushingFinished.
        /// </summary>
        ReplicatedDataInfo mReplicatedDataInfo = new ReplicatedDataInfo();
        ObjectTranslator mObjectTranslator = null;
        /// <summary>
        /// Source revision id to source revision for new non-directory revisions, filled by
        /// WriteRevs.
        /// </summary>
        Dictionary<long, RevisionInfo> mPushedSrcFileRevisionsBySrcId =
            new Dictionary<long, RevisionInfo>();

        /// <summary>
        /// Shared by all stages; each stage resets its total before advancing it.
        /// </summary>
        ReplicationProgress mProgress = new ReplicationProgress();

        /// <summary>
        /// Filled by ReconcileAcls and read by WriteACLs, keyed by ACL id.
        /// </summary>
        Hashtable mAclsToMerge;

        IList mPackageBranches;

        /// <summary>
        /// Guards mStatus and mbCancelled between the push thread and status or cancel callers.
        /// </summary>
        object mLock = new object();
        /// <summary>
        /// Used only for the finished flag and the pulse that wakes WaitForCancel.
        /// </summary>
        object mWaitCancelLock = new object();

        ReplicationStatus mStatus = new ReplicationStatus();

        /// <summary>
        /// Filled by ReconcileChangesets, keyed by source changeset number, consumed and cleared by
        /// WriteChangeSets.
        /// </summary>
        Dictionary<long, ChangesetInfo> mChangesetToComplete;
        /// <summary>
        /// Set by ReconcileChangesets, saved and cleared by WriteChangeSets.
        /// </summary>
        List<DataObjectBase> mNewChangesetReferences;

        EnumReplicationSEIDTranslationMode mTranslationMode;
        SEIDTranslationTable mTranslationTable;

        /// <summary>
        /// Set by WriteBranches and read by ResolveBranchInfo.
        /// </summary>
        List<BranchInfo> mPushedBranches;

        /// <summary>
        /// Null until ReconcileObjectIds runs in Push.
        /// </summary>
        ChangesetTranslator mCsetTranslator = null;

        /// <summary>
        /// Number of tree nodes read between child flushes in ProcessTrees.
        /// </summary>
        const int MAX_READ_NODES_WITHOUT_WRITTING_CHILDREN = 5000;
        /// <summary>
        /// Milliseconds WaitForCancel waits for the push to end.
        /// </summary>
        int MAX_WAIT_FOR_CANCEL = 120000;  // 120 seconds

        /// <summary>
        /// Package changesets, read at the start of Push and cleared by WriteChangeSets.
        /// </summary>
        IList mChangesets;
        IList mAcls;
        /// <summary>
        /// Filled by ProcessTrees and read by WriteRevs.
        /// </summary>
        List<RevisionInfo> mRevs;
        /// <summary>
        /// Set in the finally block of Push under mWaitCancelLock.
        /// </summary>
        bool mbPushFinished = false;
        /// <summary>
        /// Set by Cancel and read by IsCancelled, both under mLock.
        /// </summary>
        bool mbCancelled = false;
    }
}
