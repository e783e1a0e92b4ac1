/*
 * Computes a three-way semantic merge by diffing the base tree against the source and against the
 * destination. It then runs a fixed sequence of searchers and filters that all write into one
 * shared SemanticMergeResult. The first FindMerge overload only produces the two DiffResults and
 * hands them to the second overload, which can also be called directly with diffs computed
 * elsewhere. Conflict searches run before the operation filters. Position fixing runs last, and
 * only when the fixer reports that it is needed.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;

using Codice.Utils;

namespace Codice.CM.SemanticMerge
{
    public class MergeTree
    {
        /// <summary>
        /// Exposes the shared result. It is created once with the instance and filled in place by
        /// FindMerge; it is never replaced.
        /// </summary>
        public SemanticMergeResult MergeResult { get { return mMergeResult; } }
        public DiffResult SrcDiffs { get { return mSrcDiffs; } }
        public DiffResult DstDiffs { get { return mDstDiffs; } }

        public void FindMerge(
            Tree.TreeNode baseTree,
            Tree.TreeNode srcTree,
            Tree.TreeNode dstTree,
            ManualMatches srcManualMatches,
            ManualMatches dstManualMatches,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.MergeTree_GetSrcDiffs);

            // Both diffs use the base tree as the left side, so source and destination changes are
            // expressed against the same ancestor.
            mSrcDiffs = CalculateDiffs(baseTree, srcTree, srcManualMatches, textSettings, formatter);

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.MergeTree_GetSrcDiffs);

            SemanticTimer.Get().StartTimer(SemanticTimer.Type.MergeTree_GetDstDiffs);

            mDstDiffs = CalculateDiffs(baseTree, dstTree, dstManualMatches, textSettings, formatter);

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.MergeTree_GetDstDiffs);

            FindMerge(srcTree, dstTree, mSrcDiffs, mDstDiffs);
        }

        public void FindMerge(
            Tree.TreeNode srcTree,
            Tree.TreeNode dstTree,
            DiffResult srcDiffs,
            DiffResult dstDiffs)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.MergeTree_FindMerge);

            // Every searcher and filter below receives the same mMergeResult, so their findings
            // accumulate in one object.
            CycleMoveConflictsSearcher cycleMoveConflictsFinder = new CycleMoveConflictsSearcher(mMergeResult);
            cycleMoveConflictsFinder.FindCycleMoveConflicts(
                srcDiffs,
                dstDiffs,
                srcTree,
                dstTree);

            ConflictNamesSearcher conflictNamesFinder = new ConflictNamesSearcher(mMergeResult);
            conflictNamesFinder.FindConflicts(
                srcDiffs,
                dstDiffs,
                srcTree,
                dstTree);

            NodeConflictsSearcher conflictsFinder = new NodeConflictsSearcher(mMergeResult);
            conflictsFinder.FindConflicts(srcDiffs, dstDiffs);

            ChangeDeleteConflictsSearcher changeDeleteConflictsFinder = new ChangeDeleteConflictsSearcher(mMergeResult);
            // Change/delete detection runs once per direction with the diffs and trees swapped.
            // The final flag differs so the two passes can be told apart.
            changeDeleteConflictsFinder.FindChangesOnDelete(
                srcDiffs,
                dstDiffs,
                srcTree,
                dstTree,
                true);
            changeDeleteConflictsFinder.FindChangesOnDelete(
                dstDiffs,
                srcDiffs,
                dstTree,
                srcTree,
                false);

            OperationsToApplyFilter operationsToApplyFilter = new OperationsToApplyFilter(mMergeResult);
            // Operations to apply are derived from the source diffs only, while the destination
            // diffs alone feed the list of operations already applied.
            operationsToApplyFilter.CalculateOperationsToApply(srcDiffs);
            operationsToApplyFilter.FilterConflictsAndOperationsUnderAddInConflict(
                srcTree,
                dstTree);

            OperationsAppliedFilter operationsAppliedFilter = new OperationsAppliedFilter(mMergeResult);
            operationsAppliedFilter.CalculateOperationsApplied(dstDiffs);

            // The main timer stops here so that position fixing, when it happens, is measured
            // under its own timer.
            SemanticTimer.Get().StopTimer(SemanticTimer.Type.MergeTree_FindMerge);

            OperationsToApplyPositionsFixer opPosFixer = new OperationsToApplyPositionsFixer(
                mMergeResult,
                dstDiffs);
            // When no fix is needed the method ends here, and the apply list stays as the filters
            // left it.
            if (!opPosFixer.NeedFixPositions())
                return;

            SemanticTimer.Get().StartTimer(SemanticTimer.Type.MergeTree_FixPositions);

            opPosFixer.FixPositions();

            // Runs on the same filter instance that built the apply list, and only after
            // FixPositions has run.
            operationsToApplyFilter.CleanUnnecessaryMovesToApply();

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.MergeTree_FixPositions);
        }

        /// <summary>
        /// Diffs srcTree (both callers pass the base tree here) against dstTree, honoring manual
        /// matches and text settings, and returns the differences found.
        /// </summary>
        static DiffResult CalculateDiffs(
            Tree.TreeNode srcTree,
            Tree.TreeNode dstTree,
            ManualMatches manualMatches,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            DiffTree diffTree = new DiffTree(
                srcTree,
                dstTree,
                textSettings,
                formatter,
                manualMatches);

            diffTree.Diff();

            return diffTree.Differences;
        }

        SemanticMergeResult mMergeResult = new SemanticMergeResult();
        DiffResult mSrcDiffs;
        DiffResult mDstDiffs;
    }
}
