/*
 * Builds the multi-file part of a merge by running a staged pipeline over the merge result. The
 * stages compute deleted conflict candidates, added difference candidates, possible move
 * contributors, multi-file semantic diffs and, finally, refactor groups. Each stage feeds the
 * next, and the calculation returns null as soon as a stage finds no deleted candidates, no added
 * candidates of either kind, or no refactor groups. ContributorTreeNodes and MergeItems are shared
 * across stages, and the groups are mapped back onto the flat conflicts by MergeConflictsAdapter.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.SemanticMerge.MultiFile;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.CM.Server.Diff;
using Codice.LogWrapper;
using Codice.Tree;
using Codice.Utils;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class MergeMultiFile
    {
        internal static MultiFileMergeTreeResult Calculate(CalculateMergeResult mergeResult)
        {
            MergeTreeResult mergeTreeResult = mergeResult.Result.ResultConflicts;

            // The same text settings and cancel token go to every stage that takes them.
            var textSettings = new Settings(4, false);
            CancelToken cancelToken = new CancelToken();

            MergeItems mergeItems = new MergeItems();

            List<RefactorGroup> refactorGroups = new List<RefactorGroup>();

            ContributorTreeNodes contributorTreeNodes = new ContributorTreeNodes();

            // Filled as a side effect of the deleted-candidate step, alongside
            // contributorTreeNodes.
            Dictionary<Language, AddedConflictCandidates> addedConflictCandidates =
                new Dictionary<Language, AddedConflictCandidates>();

            mLog.Debug("Calculating deleted conflict candidates");

            Dictionary<Language, DeletedConflictCandidates> deletedConflictCandidates =
                DeletedConflictCandidatesCalculator.CalculateByLanguage(
                    mergeTreeResult,
                    textSettings,
                    addedConflictCandidates,
                    contributorTreeNodes);

            // With no deleted candidates, no later stage runs and null is returned.
            if (deletedConflictCandidates.Count == 0)
            {
                mLog.Debug("There are no deleted conflict candidates");
                return null;
            }

            mLog.Debug("Calculating added difference candidates");

            // Source adds and modifies come from the flat merge result, while destination ones are
            // recomputed by diffing the ancestor tree against the destination tree.
            GetDstChanges(mergeResult,
                out List<Difference> dstAdds, out List<Difference> dstModifies);

            Dictionary<Language, AddedDifferenceCandidates> addedDifferenceCandidates =
                AddedDifferenceCandidatesCalculator.CalculateByLanguage(
                    GetSrcAdds(mergeTreeResult.AddsToApply),
                    GetSrcModifies(mergeTreeResult),
                    dstAdds,
                    dstModifies,
                    textSettings,
                    deletedConflictCandidates,
                    contributorTreeNodes);

            // Added conflict candidates from modified/modified conflicts and added difference
            // candidates are both checked; either one is enough to continue.
            if (addedConflictCandidates.Count == 0 && addedDifferenceCandidates.Count == 0)
            {
                mLog.Debug("There are no added conflict and difference candidates");
                return null;
            }

            mLog.Debug("Calculating possible move contributors");
            var moveContributors = PossibleMoveContributorsCalculator.CalculateByLanguage(
                deletedConflictCandidates,
                addedConflictCandidates,
                addedDifferenceCandidates,
                contributorTreeNodes,
                mergeItems);

            mLog.Debug("Calculating multi-file differences");

            List<SemanticDiffInfoPair> pairs = new List<SemanticDiffInfoPair>();

            RefactorGroupConflictsCalculator.CalculateMultiFileDiffsByLanguage(
                pairs,
                moveContributors,
                textSettings,
                cancelToken);

            mLog.Debug("Calculating refactor groups");

            RefactorGroupConflictsCalculator.CalculateRefactorGroups(
                refactorGroups,
                pairs,
                new DeclarationItemDescriptor(),
                cancelToken);

            if (refactorGroups.Count == 0)
            {
                mLog.Debug("There are no refactor groups");
                return null;
            }

            // The same mergeItems instance handed to the move contributor step is used here to
            // match conflicts to refactor groups by item id.
            MultiFileMergeTreeResult multiFileMergeTreeResult =
                MergeConflictsAdapter.Adapt(mergeTreeResult, mergeItems, refactorGroups);

            multiFileMergeTreeResult.MoveContributors = moveContributors;

            return multiFileMergeTreeResult;
        }

        static void GetDstChanges(
            CalculateMergeResult mergeResult,
            out List<Difference> dstAdds,
            out List<Difference> dstModifies)
        {
            // Xlink changes are skipped, added and changed items are split into two lists, and
            // every other status is dropped.
            var diffTree = new DiffTree();
            diffTree.Diff(mergeResult.AncestorTree, mergeResult.DstTree);

            DifferenceArray diffs = diffTree.GetAll();

            dstAdds = new List<Difference>();
            dstModifies = new List<Difference>();

            foreach (Difference diff in diffs)
            {
                if (diff is DiffXlinkChanged)
                    continue;

                if (diff.Status == Difference.DiffNodeStatus.Added)
                {
                    dstAdds.Add(diff);
                    continue;
                }

                if (diff.Status == Difference.DiffNodeStatus.Changed)
                    dstModifies.Add(diff);
            }
        }

        /// <summary>
        /// Takes the source side of each file modified on source, skipping xlink changes.
        /// </summary>
        static List<Difference> GetSrcModifies(MergeTreeResult conflictsSet)
        {
            List<Difference> srcModifies = new List<Difference>();

            foreach (FileConflict conflict in conflictsSet.FilesModifiedOnSource)
            {
                if (conflict.Src is DiffXlinkChanged)
                    continue;

                srcModifies.Add(conflict.Src);
            }

            return srcModifies;
        }

        /// <summary>
        /// Copies the adds to apply, skipping xlink changes.
        /// </summary>
        static List<Difference> GetSrcAdds(DifferenceArray addsToApply)
        {
            List<Difference> srcAdds = new List<Difference>();

            foreach (Difference difference in addsToApply)
            {
                if (difference is DiffXlinkChanged)
                    continue;

                srcAdds.Add(difference);
            }

            return srcAdds;
        }

        static readonly ILog mLog = LogManager.GetLogger("MergeMultiFile");
    }
}
