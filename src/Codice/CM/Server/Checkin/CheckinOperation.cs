/*
 * Creates a new changeset on top of a parent changeset, either from a tree of client changes or
 * from an existing root directory revision. A branch id of -1 marks a shelve instead. Both Run
 * overloads follow the same order: lock the parent changeset, the branch and the merge sources,
 * check that the parent exists, and ask MergeNeededChecker whether the branch head may move. They
 * then allocate the id, persist items and revisions, insert the changeset row, move the head and
 * record merge links. The constructor fixes the repository, branch, parent, timestamp and any
 * preset id; mNewCsetId is filled while the tree checkin runs. Each step's elapsed time goes to
 * the "Checkin" log and to the static mPerformance counters through LogCiPerf.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using Codice.CM.Data;

using Codice.CM.Interfaces;

using Codice.Utils;
using Codice.LogWrapper;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Checkin.Cloud;
using Codice.CM.Server.Checkin;

namespace Codice.CM.Server.Checkin
{
    /// <summary>
    /// The tree overload of Run stores the allocated id in mNewCsetId, and CalculateNewChangesetId
    /// returns any value other than -1 unchanged, so a second tree Run on the same instance reuses
    /// that id.
    /// </summary>
    internal class CheckinOperation
    {
        /// <summary>
        /// A newCsetId of -1 means the id is allocated later; any other value is used as given and
        /// flagged through mbHardcodedCsetId. A utcTimeTicks of 0 or less means the current time is
        /// used as the timestamp.
        /// </summary>
        internal CheckinOperation(
            ItemHandler itemHandler,
            RepId repId,
            long brId,
            CheckinSource ciSource)
        {
            mItemHandler = itemHandler;
            mRepId = repId;
            mBranchId = brId;
            mComment = ciSource.comment;
            mParentCset = ciSource.parentCset;

            // The parent must already be resolved; -1 is rejected here, after the fields have been
            // assigned.
            CmAssert.AssertTrue(ciSource.parentCset != -1, "Checkin: The parent changeset was not set");

            mNewCsetId = ciSource.newCsetId;
            mTimestamp = ciSource.utcTimeTicks > 0 ?
                new DateTime((long)ciSource.utcTimeTicks) : SystemDateTime.GetDateTime();
            mbHardcodedCsetId = ciSource.newCsetId != -1;
            // Branch id -1 switches to shelve behaviour: no locks, no head check, a separate id
            // sequence and no head update.
            mbIsShelveTree = brId == -1;
        }

        /// <summary>
        /// When changedTree is null, no server tree is loaded and the new changeset reuses the
        /// parent's root revision. Shelves return right after their merge links are created. Cloud
        /// servers build a partial tree instead of caching the full tree.
        /// </summary>
        internal CheckinTreeResult Run(
            TreeChangedNode changedTree,
            PendingMergeLink[] pendingMergeLinks,
            CheckinOptions options)
        {
            try
            {
                if (!mbIsShelveTree)
                    LockParents(pendingMergeLinks);

                // The existence check runs after the locks above have been taken.
                ValidateLoadedChangeset();

                bool bNeedUpdateBranchHead;
                // May return a new array holding one extra merge link from the current branch
                // head, and decides whether the head moves.
                pendingMergeLinks = ValidateNewHeadConnectivity(
                    mParentCset, pendingMergeLinks, options, out bNeedUpdateBranchHead);

                // On the file-system data layer, the current transaction is registered with the
                // configured timeout before any data is written.
                if (Datalayer.IsFsDatalayer)
                    Datalayer.RegisterExplicitTransaction(
                        mRepId, GetCurrentTransaction(), ServerConf.Get().GetTransactionTimeout());

                TreeNode serverTree = changedTree == null ? null : GetServerTree();

                long resultRootRevId;
                CheckinTreeResult checkinTreeResult = CheckinChanges(
                    changedTree, serverTree, out resultRootRevId);

                CmAssert.CheckNull(checkinTreeResult, "CheckIn result can't be null");

                // csObjId is the changeset's object id, which is what the merge links are attached
                // to, not the changeset number.
                long csObjId = CreateChangeset(
                    mParentCset, checkinTreeResult.CreatedChangesetId, resultRootRevId);

                if (mbIsShelveTree)
                {
                    CreateMergeLinks(
                        csObjId, checkinTreeResult.CreatedChangesetId,
                        pendingMergeLinks,
                        checkinTreeResult.RevisionInfos, checkinTreeResult.ResultTree);

                    return checkinTreeResult;
                }

                // This is false only when the head check found the parent unconnected and
                // SkipCheckMergeNeeded was set, so the changeset is created but the head stays
                // where it was.
                if (bNeedUpdateBranchHead)
                    UpdateLastChangesetForBranch(mBranchId, checkinTreeResult.CreatedChangesetId);

                CreateMergeLinks(
                    csObjId, checkinTreeResult.CreatedChangesetId,
                    pendingMergeLinks,
                    checkinTreeResult.RevisionInfos, checkinTreeResult.ResultTree);

                if (ServerConf.Get().IsCloud1())
                {
                    CheckinCloudPartialTreeCreator.CreatePartialTree(
                        mRepId, mParentCset, changedTree, checkinTreeResult,
                        serverTree, resultRootRevId);

                    return checkinTreeResult;
                }

                // Caching happens last; a failure here is logged and does not undo the checkin,
                // except for duplicate items in the tree.
                CacheCiTreeResult(
                    checkinTreeResult.ResultTree,
                    changedTree,
                    checkinTreeResult.CreatedChangesetId,
                    serverTree);

                return checkinTreeResult;
            }
            finally
            {
                // Runs whether or not the checkin threw; shelves skip it.
                if (!mbIsShelveTree && Datalayer.IsFsDatalayer)
                    Datalayer.RegisterTransactionPendingToFinish(GetCurrentTransaction());
            }
        }

        /// <summary>
        /// Creates a changeset whose tree is an existing directory revision, so no items or
        /// revisions are written. Merge links are recorded without revision merges, because null is
        /// passed for the new revisions. Unlike the tree overload, this one always locks, and the
        /// id it allocates is not stored in mNewCsetId.
        /// </summary>
        internal CheckinTreeResult Run(
            long rootRevId,
            PendingMergeLink[] pendingMergeLinks,
            CheckinOptions options)
        {
            ValidateRootRevision(rootRevId);

            LockParents(pendingMergeLinks);

            ValidateLoadedChangeset();

            bool bNeedUpdateBranchHead;
            pendingMergeLinks = ValidateNewHeadConnectivity(
                mParentCset, pendingMergeLinks, options, out bNeedUpdateBranchHead);

            if (Datalayer.IsFsDatalayer)
                Datalayer.RegisterExplicitTransaction(
                    mRepId, GetCurrentTransaction(), ServerConf.Get().GetTransactionTimeout());

            CheckinTreeResult checkinTreeResult = new CheckinTreeResult();

            checkinTreeResult.CreatedChangesetId = CalculateNewChangesetId();

            long csObjId = CreateChangeset(
                mParentCset, checkinTreeResult.CreatedChangesetId, rootRevId);

            if (bNeedUpdateBranchHead)
            {
                UpdateLastChangesetForBranch(
                    mBranchId, checkinTreeResult.CreatedChangesetId);
            }

            CreateMergeLinks(
                csObjId, checkinTreeResult.CreatedChangesetId, pendingMergeLinks, null, null);

            if (ServerConf.Get().IsCloud1())
            {
                CheckinCloudPartialTreeCreator.CreateEmptyPartialTree(mRepId, mParentCset,
                    checkinTreeResult.CreatedChangesetId, rootRevId);
            }

            mLogCI.InfoFormat(
                "Created a new changeset cs:{0} from the rootRevId {1}",
                checkinTreeResult.CreatedChangesetId,
                rootRevId);

            return checkinTreeResult;
        }

        /// <summary>
        /// The counters are static, so this total covers every checkin in the process, not just one
        /// instance.
        /// </summary>
        internal static long GetTotalCiTime()
        {
            return mPerformance.GetTotalCiTime();
        }

        /// <summary>
        /// Passes the CS_NOT_FOUND key to the checker for a parent changeset that does not exist.
        /// </summary>
        void ValidateLoadedChangeset()
        {
            ExistingCsetChecker.CheckChangesetExists(mRepId, mParentCset, "CS_NOT_FOUND");
        }

        /// <summary>
        /// Locks the parent changeset and the branch, then the source changeset of every pending
        /// merge link. With null or empty links, only the parent and the branch are locked.
        /// </summary>
        void LockParents(PendingMergeLink[] pendingMergeLinks)
        {
            ChangesetManager.LockChangeset(mRepId, mParentCset, false);

            TransactionManager.Get().Locker.LockBranch(mRepId, mBranchId, true);

            if (pendingMergeLinks == null || pendingMergeLinks.Length == 0)
                return;

            foreach (PendingMergeLink link in pendingMergeLinks)
            {
                ChangesetManager.LockChangeset(mRepId, link.SourceChangesetId, false);
            }
        }

        /// <summary>
        /// A null result tree, which is the case when no changes were sent, skips caching.
        /// Otherwise the full tree is rebuilt from the parent tree, the changes and the new
        /// revisions, then stored under the new changeset id.
        /// </summary>
        void CacheCiTreeResult(
            TreeNode ciResultTree,
            TreeChangedNode changedTree,
            long createdCsetId, TreeNode serverTree)
        {
            if (ciResultTree == null)
                return;

            long iniCacheCiTreeResult = Environment.TickCount;
            try
            {
                TreeNode fullTree = CheckinTreeBuilder.BuildFullTree(
                    ciResultTree, serverTree, changedTree,
                    new DatalayerRevisionRetriever());

                DataStoreFactory.Get().CacheChangesetTree(mRepId, createdCsetId, fullTree);
            }
            catch (CmItemLoadedTwiceOnTreeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                mLogCI.WarnFormat(
                    "There was an error caching the tree of the changeset {0}: {1}\n{2}",
                    createdCsetId, ex.Message,
                    ex.StackTrace);
            }

            // Timing is logged even when caching failed with a logged warning.
            LogCiPerf("CacheCiTreeResult", 1, iniCacheCiTreeResult,
                ref mPerformance.mCacheCiTreeResult);
        }

        /// <summary>
        /// The id is allocated into mNewCsetId first, because ProcessChanges hands it to the tree
        /// walker. With changes, rootRevId comes from the root of the result tree. Without changes,
        /// it is the parent changeset's root revision and the result carries only the id.
        /// </summary>
        CheckinTreeResult CheckinChanges(
            TreeChangedNode changedTree,
            TreeNode serverTree,
            out long rootRevId)
        {
            long iniCheckinChangesBoundaryStaff = Environment.TickCount;
            mNewCsetId = CalculateNewChangesetId();
            LogCiPerf("CheckinChangesBoundaryStaff", 1, iniCheckinChangesBoundaryStaff,
                ref mPerformance.mCheckinChangesBoundaryStaff);

            CheckinTreeResult checkinTreeResult = null;
            if (changedTree != null)
            {
                try
                {
                    checkinTreeResult = ProcessChanges(
                        changedTree, serverTree);
                }
                catch (Exception ex)
                {
                    // On failure, both trees are dumped to the log at debug level before
                    // rethrowing, so the inputs can be inspected.
                    mLogCI.ErrorFormat(
                        "Checkin changes cannot be processed. Error:{0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);

                    mLogCI.Debug("Changed tree:");
                    LogChangedTree.Log(changedTree, mLogCI);
                    mLogCI.Debug("Server tree:");
                    LogServerTree.Log(serverTree, mLogCI);
                    throw;
                }

                rootRevId = checkinTreeResult.ResultTree.RevInfo.Id;
                return checkinTreeResult;
            }

            long ini1CheckinChanges = Environment.TickCount;
            ChangesetInfo csetInfo = mItemHandler.GetChangesetInfo(mRepId, mParentCset);
            rootRevId = csetInfo.RootRevId;

            checkinTreeResult = new CheckinTreeResult();
            checkinTreeResult.CreatedChangesetId = mNewCsetId;
            LogCiPerf("CheckinChangesBoundaryStaff", 1, ini1CheckinChanges,
                ref mPerformance.mCheckinChangesBoundaryStaff);

            return checkinTreeResult;
        }

        /// <summary>
        /// Import contexts and shelves return the links untouched, with the head update flag set to
        /// true for imports and false for shelves. A Descendant connection appends a merge link
        /// from the current head. An Unconnected one throws a merge-needed error unless
        /// SkipCheckMergeNeeded is set; any other connection keeps the links and moves the head.
        /// </summary>
        PendingMergeLink[] ValidateNewHeadConnectivity(
            long parentCset,
            PendingMergeLink[] pendingMergeLinks,
            CheckinOptions options,
            out bool bNeedUpdateBranchHead)
        {
            bNeedUpdateBranchHead = !mbIsShelveTree;

            if (CmCallContext.Current.IsImportCtx())
                return pendingMergeLinks;

            if (mbIsShelveTree)
                return pendingMergeLinks;

            long branchHeadCset = DataQueryFactory.Get().GetLastChangesetOnBranch(mRepId, mBranchId);

            MergeNeededChecker.ConnectionType connection = MergeNeededChecker.CalculateConnection(
                mRepId, branchHeadCset, mParentCset, mBranchId,
                pendingMergeLinks, MergeNeededChecker.DefaultConnectionsProvider);

            if (connection == MergeNeededChecker.ConnectionType.Descendant)
                return AddMergeLinkFromOldHead(branchHeadCset, pendingMergeLinks);

            if (connection != MergeNeededChecker.ConnectionType.Unconnected)
                return pendingMergeLinks;

            if (options.HasFlag(CheckinOptions.SkipCheckMergeNeeded))
            {
                bNeedUpdateBranchHead = false;
                return pendingMergeLinks;
            }

            throw MergeNeededExceptionBuilder.BuildMergeNeededException(
                mRepId, mParentCset, branchHeadCset);
        }

        /// <summary>
        /// Example: with links [source 10, Merge, base -1] and head 10, the same array is returned.
        /// With head 12, a new array holding both the old link and a Merge link for 12 is returned.
        /// With null input, the result holds just the head link.
        /// </summary>
        static PendingMergeLink[] AddMergeLinkFromOldHead(
            long headCset,
            PendingMergeLink[] pendingMergeLinks)
        {
            List<PendingMergeLink> list = new List<PendingMergeLink>();

            if (pendingMergeLinks != null &&
                pendingMergeLinks.Length != 0)
            {
                foreach (PendingMergeLink link in pendingMergeLinks)
                {
                    if (link.SourceChangesetId == headCset &&
                        link.MergeType == MergeType.Merge &&
                        link.BaseChangesetId == -1)
                        return pendingMergeLinks; // do not create a duplicate link
                }

                list.AddRange(pendingMergeLinks);
            }

            PendingMergeLink newHeadLink = new PendingMergeLink(-1, headCset, MergeType.Merge);

            list.Add(newHeadLink);
            return list.ToArray();
        }

        /// <summary>
        /// The walker computes the new items, revisions, child entries and move realizations for
        /// the changes. These are persisted in this order: items, revisions, a check of revision
        /// data, child items (not on cloud) and move realizations (not for shelves).
        /// </summary>
        CheckinTreeResult ProcessChanges(
            TreeChangedNode changedTree,
            TreeNode serverTree)
        {
            long iniProcessChanges = Environment.TickCount;
            CheckinTreeWalker treeWalker = new CheckinTreeWalker(
                mRepId, mBranchId, mNewCsetId, CmCallContext.Current.GetAuthor(),
                mTimestamp);

            CheckinTreeResult checkinTreeResult = treeWalker.ProcessChanges(changedTree, serverTree);

            LogCiPerf("Process changes", 1, iniProcessChanges,
                ref mPerformance.mProcessChangesTime);

            // The result always carries mNewCsetId, whatever the walker set.
            checkinTreeResult.CreatedChangesetId = mNewCsetId;

            try
            {
                CreateItems(checkinTreeResult.ItemInfos);
                CreateRevisions(checkinTreeResult.RevisionInfos);

                CheckRevisionsData(mRepId, mNewCsetId, checkinTreeResult.RevisionInfos);

                if (!ServerConf.Get().IsCloud1())
                    CreateChildrenItems(checkinTreeResult.ChildrenItems);

                // Shelves stop before move realizations are written; the finally block still runs.
                if (mbIsShelveTree)
                    return checkinTreeResult;

                CreateMoveRealizations(checkinTreeResult.MoveRealizations);
            }
            finally
            {
                // Runs even when persisting fails or a shelve returns early.
                DataQueryFactory.Get().MakePersistentRepositoryObjectIdAfterBulkOperation(mRepId);
            }

            return checkinTreeResult;
        }

        /// <summary>
        /// Skipped under unit testing and on cloud servers. Otherwise it throws
        /// CI_MISSING_REVISION_DATA when the blob query reports missing data for any of the new
        /// revisions.
        /// </summary>
        void CheckRevisionsData(
            RepId repId,
            long csetId,
            List<RevisionInfo> resultRevInfos)
        {
            if (ServerConf.UnitTesting)
                return;

            if (ServerConf.Get().IsCloud1())
                return;

            if (!DataQueryFactory.GetBlobQuery().IsAnyChangesetRevisionDataMissing(
                repId, csetId, resultRevInfos))
            {
                return;
            }

            throw new CmException("CI_MISSING_REVISION_DATA");
        }

        /// <summary>
        /// A preset or already allocated id (anything but -1) is returned as is. Otherwise shelves
        /// draw from the shelve sequence and normal checkins from the changeset sequence.
        /// </summary>
        long CalculateNewChangesetId()
        {
            if (mNewCsetId != -1)
                return mNewCsetId;

            if (mbIsShelveTree)
                return ChangesetManager.GetNextShelveId(mRepId);

            return ChangesetManager.GetNextChangesetId(mRepId);
        }

        /// <summary>
        /// Returns the object id of the created changeset. The hardcoded flag tells the manager
        /// whether the changeset number was supplied by the caller.
        /// </summary>
        long CreateChangeset(
            long parentCset, long changeset, long rootRevId)
        {
            long iniInsertCset = Environment.TickCount;

            long createdCsetBranchObjId = ChangesetManager.CreateChangeset(
                mRepId, mBranchId, parentCset, rootRevId, mComment, changeset, mTimestamp, mbHardcodedCsetId);

            LogCiPerf("CreateChangeset", 1, iniInsertCset,
                ref mPerformance.mCreateChangeset);

            return createdCsetBranchObjId;
        }

        /// <summary>
        /// Loads the parent changeset's tree from the root path "/" and fails if nothing comes
        /// back.
        /// </summary>
        TreeNode GetServerTree()
        {
            long iniLoadTree = Environment.TickCount;

            TreeNode serverTree = DataQueryFactory.Get().GetChangesetTree(
                mRepId, mParentCset, false, "/");

            CmAssert.CheckNull(serverTree, "The loaded tree can't be null");

            LogCiPerf("Get server tree", 1, iniLoadTree,
                ref mPerformance.mGetServerTreeTime);

            return serverTree;
        }

        internal void UpdateLastChangesetForBranch(long brId, long changeset)
        {
            long iniUpdateHeadBranch = Environment.TickCount;

            ChangesetManager.UpdateLastChangesetForBranch(mRepId, brId, changeset);

            LogCiPerf("UpdateLastChangesetForBranch", 1, iniUpdateHeadBranch,
                ref mPerformance.mUpdateLastChangesetForBranchTime);
        }

        void CreateRevisions(List<RevisionInfo> newRevInfos)
        {
            long iniCreateRevs = Environment.TickCount;

            SecurityManager.SecurityFactory.GetObjectCreator().CreateSecuredRevisions(
                mRepId, newRevInfos);

            LogCiPerf("CreateRevisions", newRevInfos.Count, iniCreateRevs,
                ref mPerformance.mCreateRevisionsTime);
        }

        void CreateItems(List<ItemInfo> newItemInfos)
        {
            long iniCreateItems = Environment.TickCount;

            SecurityManager.SecurityFactory.GetObjectCreator().CreateSecuredItems(
                mRepId, newItemInfos);

            LogCiPerf("CreateItems", newItemInfos.Count, iniCreateItems,
                ref mPerformance.mCreateItemsTime);
        }

        void CreateChildrenItems(List<ChildItem> newChildrenItems)
        {
            long iniCreateItems = Environment.TickCount;

            DataStoreFactory.GetBlockStore().SaveChildItems(mRepId, newChildrenItems, null);

            LogCiPerf("CreateChildrenItems", newChildrenItems.Count, iniCreateItems,
                ref mPerformance.mCreateChildrenItemsTime);
        }

        /// <summary>
        /// Every move needs a source directory revision; a missing one aborts the checkin with a
        /// generic error after logging the item id. A missing destination directory revision is
        /// passed as -1.
        /// </summary>
        void CreateMoveRealizations(List<MoveRealizationInfo> moveReals)
        {
            long iniMoveReals = Environment.TickCount;

            foreach (MoveRealizationInfo moveInfo in moveReals)
            {
                if (moveInfo.SrcDirRev == null)
                {
                    mLogCI.ErrorFormat("Invalid move realization for itemId {0}.",
                        moveInfo.ItemId);
                    throw new Exception(
                        "Checkin cannot be done because some local changes cannot be processed. "+
                        "Please try the operation again and if the problem persists contact support@vendor.example.");
                }

                SecurityManager.SecurityFactory.GetObjectCreator().CreateMoveRealization(
                    mRepId,
                    moveInfo.ItemId,
                    moveInfo.SrcCmPath,
                    moveInfo.SrcDirRev.Id,
                    moveInfo.DstCmPath,
                    moveInfo.DstDirRev == null ? -1 : moveInfo.DstDirRev.Id,
                    CmCallContext.Current.GetAuthor());
            }

            LogCiPerf("CreateMoveRealizations", moveReals.Count, iniMoveReals,
                ref mPerformance.mCreateMoveRealizationsTime);
        }

        /// <summary>
        /// Does nothing without links. Changeset-level merge links are created first, and the ids
        /// they return are needed for revision merges. Revision merges are created only when
        /// newRevs is not null, which is the tree checkin path.
        /// </summary>
        void CreateMergeLinks(
            long csObjId,
            long csId,
            PendingMergeLink[] pendingMergeLinks,
            List<RevisionInfo> newRevs,
            TreeNode resultTree)
        {
            if (pendingMergeLinks == null || pendingMergeLinks.Length == 0)
                return;

            long iniCreateMergeLinks = Environment.TickCount;

            long[] mergeLinkIds = CheckinMerges.CreateMergeLinks(
                mRepId, csObjId, pendingMergeLinks, mTimestamp);

            LogCiPerf("CreateMergeLinks", pendingMergeLinks.Length, iniCreateMergeLinks,
                ref mPerformance.mCreateMergeLinksTime);

            if (newRevs == null)
                return;

            iniCreateMergeLinks = Environment.TickCount;

            CheckinMerges.CreateRevisionMerges(mRepId,
                csId, pendingMergeLinks, mergeLinkIds, newRevs, resultTree);

            LogCiPerf("CreateRevisionMerges", pendingMergeLinks.Length, iniCreateMergeLinks,
                ref mPerformance.mCreateRevisionMergesTime);
        }

        /// <summary>
        /// Accepts only a revision whose item is a directory or the root directory; otherwise it
        /// throws NO_ROOT_REVISION with the revision id.
        /// </summary>
        void ValidateRootRevision(long rootRevId)
        {
            List<long> ids = new List<long>();
            ids.Add(rootRevId);

            RevisionInfo revInfo = DataQueryFactory.Get().GetRevisionInfos(mRepId, ids)[0];
            CmAssert.AssertIsNotNull(revInfo, "Checkin: The revision does not exist");

            ItemInfo itemInfo = DataQueryFactory.Get().GetItemInfo(mRepId, revInfo.ItemId);
            CmAssert.AssertIsNotNull(itemInfo, "Checkin: The item does not exist");

            if (itemInfo.Type != EnumItemType.enRootDirectory && itemInfo.Type != EnumItemType.enDirectory)
                throw new CmException("NO_ROOT_REVISION", revInfo.Id);
        }

        /// <summary>
        /// Elapsed time is the Environment.TickCount difference in milliseconds. Example: ini 1000
        /// and now 1250 log 250 ms and add 250 to the counter passed by ref.
        /// </summary>
        public void LogCiPerf(string msg, int items, long ini, ref long val)
        {
            long total = System.Environment.TickCount - ini;
            mLogCI.InfoFormat("{0,-30}:\t{1,5} objects\t{2,5} ms\t(repId:{3})", msg, items, total, mRepId);

            mPerformance.Increment(total, ref val);
        }

        internal string GetCreatedChangesets(long changesetId)
        {
            IRepositoryHandler repHandler = (IRepositoryHandler)ServiceGarage.Get().FindService(
                "RepositoryHandler");

            string repName = string.Empty;

            try
            {
                repName = repHandler.GetRepositoryInfo(mRepId).Name;
            }
            catch (Exception)
            {
                mLogCI.Debug("Couldn't get a repository name during changeset creation");
            }

            string repWithServerInfo = string.Format("rep:{0}@repserver:{1}",
                repName, ServerSettings.Get().GetFullServer());

            if (mbIsShelveTree)
                return string.Format("sh:{0}@{1}", Math.Abs(changesetId), repWithServerInfo);

            return string.Format("cs:{0}@br:{1}@{2}",
                changesetId,
                ResolveBranchName.GetBranchName(mRepId, mBranchId),
                repWithServerInfo);
        }

        static Guid GetCurrentTransaction()
        {
            return CmCallContext.Current.GetCurrentTransaction();
        }

        ItemHandler mItemHandler;
        RepId mRepId;
        long mBranchId;
        string mComment;
        DateTime mTimestamp;

        long mParentCset;
        /// <summary>
        /// Starts as the preset id from the source, or -1, until CheckinChanges assigns the
        /// allocated id.
        /// </summary>
        long mNewCsetId;

        bool mbIsShelveTree;
        bool mbHardcodedCsetId;

        /// <summary>
        /// Static and shared by every instance, so concurrent checkins add into the same counters.
        /// </summary>
        public static CheckinPerformance mPerformance = new CheckinPerformance();

        private static readonly ILog mLogCI = LogManager.GetLogger("Checkin");
    }
}
