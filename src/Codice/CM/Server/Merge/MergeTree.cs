/*
 * Works out what a merge from src into dst must apply and which conflicts it raises. It diffs each
 * side against their common ancestor and runs a fixed sequence of searchers over the two DiffTree
 * results. All searchers write into one MergeTreeResult. The same mDiscardedAdds array is passed
 * to ConflictNamesSearcher and OperationsToApplyFilter, and FindLoadedTwice adds to it between
 * their calls, so step order matters. The overload taking unsolved conflicts adds their diffs to
 * the source side, turns on multiple diffs per item, and afterwards removes those diffs from the
 * operations to apply. Each step is timed into a static accumulator shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public class MergeTree
    {
        /// <summary>
        /// Nothing here resets the result, so a second FindMerge on the same instance adds to the
        /// lists of the first call.
        /// </summary>
        public MergeTreeResult Result { get { return mResult; } }

        public void FindMerge(
            TreeNode ancestor,
            TreeNode src,
            TreeNode dst)
        {
            // mRepId is only used to tag log lines.
            mRepId = ancestor.RevInfo.RepId;

            mLog.DebugFormat("MergeTree.FindMerge Going to calculate merge for ancestor cs:{0}, src cs:{1}, dst cs:{2}, repId {3}",
                ancestor.RevInfo.Changeset, src.RevInfo.Changeset, dst.RevInfo.Changeset, ancestor.RevInfo.RepId);

            long startTime = Environment.TickCount;

            DiffTree srcDiffs = CalculateDiffs(ancestor, src);

            DiffTree dstDiffs = CalculateDiffs(ancestor, dst);

            FindMerge(src, dst, srcDiffs, dstDiffs);

            LogFindMergeTime(startTime, ancestor.RevInfo.Changeset,
                src.RevInfo.Changeset, dst.RevInfo.Changeset, false);

            // startTime still holds the start of the whole call here, so the full duration is
            // added to the total accumulator.
            LogFindMergePerf("Total FindMerge Time", 0, ref startTime, ref mPerformance.mTotalFindMergeOperationTime);
        }

        /// <summary>
        /// Intermediate merge: the diffs of conflicts left unsolved are added to the source
        /// differences before the searchers run.
        /// </summary>
        public void FindMerge(
            TreeNode ancestor,
            TreeNode src,
            TreeNode dst,
            IList unsolvedConflicts)
        {
            mRepId = ancestor.RevInfo.RepId;

            mLog.DebugFormat("MergeTree.FindMerge Going to calculate intermediate merge for ancestor cs:{0}, src cs:{1}, dst cs:{2}, repId {3}",
                ancestor.RevInfo.Changeset, src.RevInfo.Changeset, dst.RevInfo.Changeset, ancestor.RevInfo.RepId);

            long startTime = Environment.TickCount;

            // Collected before diffing so that the same objects can later be found and removed by
            // FilterPendingDifferences.
            IList pendingDiffs = GetPendingDifferences(unsolvedConflicts);

            DiffTree srcDiffs = CalculateDiffs(ancestor, src);
            srcDiffs.AddPendingDifferences(pendingDiffs);

            DiffTree dstDiffs = CalculateDiffs(ancestor, dst);

            // Set before the shared FindMerge so the searchers and filter built there receive it.
            // It stays true for the rest of this instance's life.
            mbMultipleDiffsPerItem = true;

            FindMerge(src, dst, srcDiffs, dstDiffs);

            // Runs after the operation lists are computed, so the pending diffs added above are
            // taken out of them.
            FilterPendingDifferences(pendingDiffs);

            LogFindMergeTime(startTime, ancestor.RevInfo.Changeset,
                src.RevInfo.Changeset, dst.RevInfo.Changeset, false);

            LogFindMergePerf("Total FindMerge Time", 0, ref startTime, ref mPerformance.mTotalFindMergeOperationTime);
        }

        /// <summary>
        /// Reads the static accumulator, which sums the times of every MergeTree instance.
        /// </summary>
        internal static long GetTotalFindMergeTime()
        {
            return mPerformance.GetTotalFindMergeTime();
        }

        /// <summary>
        /// Diffs tree against baseTree and logs the elapsed time and the number of differences into
        /// mDiffTime.
        /// </summary>
        DiffTree CalculateDiffs(
            TreeNode baseTree,
            TreeNode tree)
        {
            long startTime = Environment.TickCount;

            DiffTree diffTree = new DiffTree();
            diffTree.Diff(baseTree, tree);

            string actionMsg = string.Format("Diff cs:{0} cs:{1}",
                baseTree.RevInfo.Changeset, tree.RevInfo.Changeset);

            LogFindMergePerf(actionMsg, diffTree.GetCount(), ref startTime,
                ref mPerformance.mDiffTime);

            return diffTree;
        }

        /// <summary>
        /// Flattens each conflict into its source and destination diffs, skipping null sides, so a
        /// conflict with both sides yields two entries. A null input gives null, not an empty list.
        /// </summary>
        IList GetPendingDifferences(IList unsolvedConflicts)
        {
            if (unsolvedConflicts == null)
                return null;

            ArrayList pendingDifferences = new ArrayList();

            foreach (MergeConflict conflict in unsolvedConflicts)
            {
                if (conflict.SrcDiff != null)
                    pendingDifferences.Add(conflict.SrcDiff);
                if (conflict.DstDiff != null)
                    pendingDifferences.Add(conflict.DstDiff);
            }
            return pendingDifferences;
        }

        /// <summary>
        /// Pending diffs are removed only from the add, delete and move lists and the writable
        /// xlink conflicts; all other result lists keep them.
        /// </summary>
        void FilterPendingDifferences(IList pendingDifferences)
        {
            if (pendingDifferences == null || pendingDifferences.Count == 0)
                return;

            FilterPendingDifferences(mResult.AddsToApply, pendingDifferences);
            FilterPendingDifferences(mResult.DeletesToApply, pendingDifferences);
            FilterPendingDifferences(mResult.MovesToApply, pendingDifferences);

            FilterPendingDifferences(mResult.WritableXlinkConflicts, pendingDifferences);
        }

        void FilterPendingDifferences(
            MergeConflictArray writableXlinksConflicts,
            IList pendingDifferences)
        {
            if (pendingDifferences == null)
                return;

            // Only copy-merge conflicts whose source diff is pending are removed, and every entry
            // is cast to WritableXlinkConflict. Iterating backwards keeps RemoveAt from skipping
            // entries.
            for (int i = writableXlinksConflicts.Count - 1; i >= 0; i--)
            {
                WritableXlinkConflict writableXlinkConflict =
                    (WritableXlinkConflict)writableXlinksConflicts[i];

                if (!writableXlinkConflict.IsCopyMerge)
                    continue;

                if (!IsPendingDifference(writableXlinkConflict.Src, pendingDifferences))
                    continue;

                writableXlinksConflicts.RemoveAt(i);
            }
        }

        void FilterPendingDifferences(
            DifferenceArray operations,
            IList pendingDifferences)
        {
            if (pendingDifferences == null)
                return;

            for (int i = operations.Count - 1; i >= 0; i--)
            {
                Difference operation = operations[i] as Difference;
                if (!IsPendingDifference(operation, pendingDifferences))
                    continue;

                operations.RemoveAt(i);
            }
        }

        /// <summary>
        /// Linear scan using ==, so filtering costs one comparison per operation and pending diff
        /// pair.
        /// </summary>
        bool IsPendingDifference(Difference diff, IList pendingDifferences)
        {
            foreach (Difference pendingDifference in pendingDifferences)
            {
                if (pendingDifference == diff)
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Each LogFindMergePerf call moves startTime forward, so each log line covers only the
        /// step just before it. FindLoadedTwice runs before OperationsToApplyFilter is built, so
        /// the adds it discards are already in mDiscardedAdds by then.
        /// </summary>
        void FindMerge(
            TreeNode src,
            TreeNode dst,
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            long startTime = Environment.TickCount;

            FileConflictsSearcher fileConflictsSearcher =
                new FileConflictsSearcher(mResult, mbMultipleDiffsPerItem);

            fileConflictsSearcher.FindFileConflicts(srcDiffs, dstDiffs);

            LogFindMergePerf("FindFileConflicts", mResult.FileConflicts.Count, ref startTime,
                ref mPerformance.mFindFileConflictsTime);

            FindDivergentMoveConflicts(srcDiffs, dstDiffs);

            LogFindMergePerf("FindDivergentMoveConflicts", mResult.DivergentMoveConflicts.Count, ref startTime,
                ref mPerformance.mFindDivergentMoveConflictsTime);

            CycleMoveConflictsSearcher cycleMoveConflictSearcher =
                new CycleMoveConflictsSearcher(mResult);

            cycleMoveConflictSearcher.FindCycleMoveConflicts(srcDiffs, dstDiffs, src, dst);

            LogFindMergePerf("FindCyclicMoveConflicts", mResult.CyleMoveConflicts.Count, ref startTime,
                ref mPerformance.mFindCycleMoveConflictsTime);

            ConflictNamesSearcher conflictNamesSearcher =
                new ConflictNamesSearcher(mResult, mDiscardedAdds);

            conflictNamesSearcher.FindEvilTwins(
                srcDiffs, dstDiffs);

            LogFindMergePerf("FindEvilTwins", mResult.EvilTwins.Count, ref startTime,
                ref mPerformance.mFindEvilTwinConflictsTime);

            conflictNamesSearcher.FindMovedEvilTwins(
                srcDiffs, dstDiffs);

            LogFindMergePerf("FindMovedEvilTwin", mResult.MovedEvilTwins.Count, ref startTime,
                ref mPerformance.mFindMovedEvilTwinsConflictsTime);

            conflictNamesSearcher.FindAddMoveConflicts(
                srcDiffs, dstDiffs);

            LogFindMergePerf("FindAddMoveConflicts",
                mResult.AddMoveConflicts.Count + mResult.MoveAddConflicts.Count, ref startTime,
                ref mPerformance.mFindAddMoveConflictsTime);

            ChangeDeleteConflictsSearcher changeDeleteConflictsSearcher =
                new ChangeDeleteConflictsSearcher(mResult, mbMultipleDiffsPerItem);

            // Searched in both directions. The first call passes src as the first side with true,
            // and the second swaps the sides and passes false.
            changeDeleteConflictsSearcher.FindChangesOnDelete(
                srcDiffs, dstDiffs,
                src, dst, true);

            changeDeleteConflictsSearcher.FindChangesOnDelete(
                dstDiffs, srcDiffs,
                dst, src, false);

            LogFindMergePerf("FindChangesOnDelete",
                mResult.ChangeDeleteConflicts.Count +
                mResult.DeleteChangeConflicts.Count +
                mResult.MoveDeleteConflicts.Count +
                mResult.DeleteMoveConflicts.Count, ref startTime,
                ref mPerformance.mFindChangeDeleteConflictsTime);

            FindLoadedTwice(srcDiffs, dstDiffs);

            LogFindMergePerf("FindLoadedTwice", mResult.LoadedTwiceConflicts.Count, ref startTime,
                ref mPerformance.mFindLoadedTwiceConflictsTime);

            OperationsToApplyFilter operationsFilter =
                new OperationsToApplyFilter(mResult, mDiscardedAdds, mDiscardedMoves, mbMultipleDiffsPerItem);

            // Adds, moves and deletes to apply are derived from the source differences only.
            operationsFilter.CalculateAddsToApply(srcDiffs);
            operationsFilter.CalculateMovesToApply(srcDiffs);
            operationsFilter.CalculateDeletesToApply(srcDiffs);

            LogFindMergePerf("CalculateOperationsToApply",
                mResult.AddsToApply.Count + mResult.DeletesToApply.Count + mResult.MovesToApply.Count, ref startTime,
                ref mPerformance.mCalculateOpsToApplyTime);

            // These filters work on the operation lists just computed; the last one also needs
            // both trees.
            operationsFilter.FilterModifiedOnSource();
            operationsFilter.FilterFSProtectionsToApply();
            operationsFilter.FilterWritableXlinksConflicts();
            operationsFilter.FilterConflictsAndOperationsUnderAddInConflict(src, dst);

            LogFindMergePerf("FilterOperationsAndConflictsToApply", 0, ref startTime,
                ref mPerformance.mFilterOperationsToApplyTime);
        }

        /// <summary>
        /// Pairs each destination move with source moves of the same item from a cloned pending
        /// list. An identical move is recorded as a discarded warning, and a different one becomes
        /// a DivergentMoveConflict.
        /// </summary>
        void FindDivergentMoveConflicts(
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            // Clone the moves to clean the array while searching for conflicts.
            // ConflictListOperations.RemoveSolvedConflictFromPending will remove found conflicts from them.
            DifferenceArray srcModified = srcDiffs.GetMoved().Clone();
            DifferenceArray dstModified = dstDiffs.GetMoved().Clone();

            foreach (DiffMoved dstMoved in dstModified)
            {
                List<Difference> diffOperations =
                    ConflictListOperations.FindDifferences(srcModified, dstMoved, mbMultipleDiffsPerItem);

                if (diffOperations == null)
                    continue;

                foreach (DiffMoved srcMoved in diffOperations)
                {
                    // Removing the found source move from the cloned list before comparing means
                    // later destination moves cannot pair with it again.
                    ConflictListOperations.RemoveSolvedConflictFromPending(srcModified, srcMoved, mbMultipleDiffsPerItem);

                    if (ConflictListOperations.AreSameMoveOperation(srcMoved, dstMoved))
                    {
                        // The Contains check keeps each source move at most once in the warning
                        // list.
                        if (!mResult.DiscardedMovesWarnings.Contains(srcMoved))
                        {
                            mResult.DiscardedMovesWarnings.Add(srcMoved);
                        }
                        continue;
                    }

                    ConflictListOperations.AddConflict(mResult.DivergentMoveConflicts,
                        new DivergentMoveConflict(srcMoved, dstMoved));
                }
            }
        }

        /// <summary>
        /// Handles an item added on both sides. If both adds have the same parent, content and
        /// clean name, the source add is discarded; otherwise a LoadedTwiceConflict is raised.
        /// </summary>
        void FindLoadedTwice(
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            DifferenceArray srcAdds = srcDiffs.GetAdded().Clone();

            // Indexes destination adds by ItemId so each source add is looked up without scanning.
            Dictionary<object, DiffChanged> dstAddsCache = BuildDiffChangedCache(dstDiffs.GetAdded());

            foreach (DiffChanged srcAdd in srcAdds)
            {
                DiffChanged dstAdd;
                if (!dstAddsCache.TryGetValue(srcAdd.ItemId, out dstAdd))
                    continue;

                if (IsSameChangeForLoadedTwiceDetection(srcAdd, dstAdd))
                {
                    mDiscardedAdds.Add(srcAdd);
                    continue;
                }

                ConflictListOperations.AddConflict(mResult.LoadedTwiceConflicts,
                    new LoadedTwiceConflict(srcAdd, dstAdd));
            }
        }

        bool IsSameChangeForLoadedTwiceDetection(DiffChanged srcDiff, DiffChanged dstDiff)
        {
            // Checks run from cheapest to costliest, and the first mismatch means a conflict.
            if (srcDiff.ParentItemId != dstDiff.ParentItemId)
                return false;

            if (!SameContentChecker.IsSameContent(srcDiff, dstDiff))
                return false;

            return IsSameNameWithoutPathProtection(srcDiff.Path, dstDiff.Path);
        }

        /// <summary>
        /// Compares the names from MergePathOperations.GetName after ConflictPath.GetCleanName,
        /// using ordinal, case-sensitive string.Equals.
        /// </summary>
        bool IsSameNameWithoutPathProtection(string srcPath, string dstPath)
        {
            string srcName = ConflictPath.GetCleanName(MergePathOperations.GetName(srcPath));
            string dstName = ConflictPath.GetCleanName(MergePathOperations.GetName(dstPath));

            return srcName.Equals(dstName);
        }

        Dictionary<object, DiffChanged> BuildDiffChangedCache(
            DifferenceArray diffs)
        {
            Dictionary<object, DiffChanged> result = new Dictionary<object, DiffChanged>();

            foreach (DiffChanged diff in diffs)
            {
                // Indexer assignment, so a repeated ItemId keeps the last diff instead of
                // throwing.
                result[diff.ItemId] = diff;
            }

            return result;
        }

        /// <summary>
        /// Logs the milliseconds since ini, adds them to the accumulator val, and moves ini to the
        /// current tick count so the next call measures only the following step.
        /// </summary>
        public void LogFindMergePerf(
            string msg,
            int items,
            ref long ini,
            ref long val)
        {
            long dif = Environment.TickCount - ini;

            mLog.DebugFormat("{0,-30}:\t{1,5} objects\t{2,5} ms\t(repId:{3})", msg, items, dif, mRepId);
            mPerformance.Increment(dif, ref val);
            ini = Environment.TickCount;
        }

        void LogFindMergeTime(
            long aIni,
            long aBaseCset,
            long aSrcCset,
            long aDstCset,
            bool aIntermediate)
        {
            long lMsDif = Environment.TickCount - aIni;

            // The text fills placeholder 5, right after the word FindMerge.
            string lIntermediateText = aIntermediate ? "(Intermediate merges) " : string.Empty;
            string lBaseText = string.Format(
                "FindMerge {5}calculated in {0} ms. base cs:{1}, src cs:{2}, dst cs:{3} (repId:{4})",
                lMsDif, aBaseCset, aSrcCset, aDstCset, mRepId, lIntermediateText);

            // Above 20000 ms a warning is written before the info line; the info line is always
            // written.
            if (lMsDif > SLOW_MERGE_LIMIT_MS)
            {
                mLog.WarnFormat("SLOW MERGE!!! : {0}", lBaseText);
            }

            mLog.Info(lBaseText);
        }

        /// <summary>
        /// 20 seconds, compared with Environment.TickCount differences in milliseconds.
        /// </summary>
        const long SLOW_MERGE_LIMIT_MS = 20000;

        MergeTreeResult mResult = new MergeTreeResult();

        /// <summary>
        /// Passed by reference to the searchers and the filter in the private FindMerge.
        /// FindLoadedTwice adds the discarded source adds.
        /// </summary>
        DifferenceArray mDiscardedAdds = new DifferenceArray();
        DifferenceArray mDiscardedMoves = new DifferenceArray();

        /// <summary>
        /// False for plain merges; only the intermediate overload sets it to true.
        /// </summary>
        bool mbMultipleDiffsPerItem = false;
        RepId mRepId;

        static readonly ILog mLog = LogManager.GetLogger("FindMerge");
        /// <summary>
        /// Static, so the step times from every instance add up in one place.
        /// </summary>
        static FindMergePerformance mPerformance = new FindMergePerformance();
    }
}
