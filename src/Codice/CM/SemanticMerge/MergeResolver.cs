/*
 * Computes a semantic merge of base, source and destination trees, and replays conflicts solved in
 * an earlier pass before computing it. When earlier solutions exist, a builder is configured for
 * each side and the solutions are applied to both trees. MergeTree then finds the merge. Its
 * result is adjusted so that solved conflicts take the place of equal entries, and add and move
 * dependencies are appended. An optional declarations resolver can solve further conflicts; these
 * are appended to the source's solved list and applied to the destination tree. Last, the tree
 * stored as the source's result tree is chosen.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class MergeResolver
    {
        public MergeResolver(
            SemanticMergeSource mergeSource,
            bool mergeDeclarations,
            TextComparer.Settings textSettings,
            IFormatter formatter,
            IAutomatic3WayMergeExecutor automatic3WayMergeExecutor)
        {
            mMergeSource = mergeSource;
            mTextSettings = textSettings;
            mFormatter = formatter;

            // When mergeDeclarations is false, mMergeDecResolver stays null, and
            // CalculateConflicts then skips declaration merging.
            if (!mergeDeclarations)
                return;

            mMergeDecResolver = new AutomaticMergeDeclarationsResolver(
                mTextSettings.TabSpaces,
                mFormatter,
                automatic3WayMergeExecutor);
        }

        public SemanticMergeResult CalculateMerge()
        {
            return CalculateConflicts(
               mMergeSource.BaseTree,
               mMergeSource.SrcTree,
               mMergeSource.DstTree);
        }

        public SemanticMergeResult CalculateConflicts(
            TreeNode baseTree, TreeNode srcTree, TreeNode dstTree)
        {
            // srcBuilder is null when nothing was solved before. ApplyConflictsResolutionsOnSrc
            // returns before using it in that case.
            MergeDstTreeBuilder dstBuilder = GetMergeDstTreeBuilder(baseTree, srcTree, dstTree);
            MergeSrcTreeBuilder srcBuilder = GetMergeSrcTreeBuilder(baseTree, srcTree, dstTree);

            // Either tree may be replaced by a rebuilt one here. The replacements, not the inputs,
            // feed FindMerge and every later step.
            srcTree = ApplyConflictsResolutionsOnSrc(srcBuilder, srcTree);
            dstTree = ApplyConflictsResolutionsOnDst(dstBuilder, dstTree);

            MergeTree mergeTree = new MergeTree();

            mergeTree.FindMerge(
                baseTree, srcTree, dstTree,
                mMergeSource.SrcManualMatches,
                mMergeSource.DstManualMatches,
                mTextSettings, mFormatter);

            // A null result ends the method early, with no adjustment, no declaration merging and
            // no result tree set.
            if (mergeTree.MergeResult == null)
                return mergeTree.MergeResult;

            AdjustResult(
                mergeTree.MergeResult,
                dstBuilder.GetAddDependencies(),
                dstBuilder.GetMoveDependencies());

            if (mMergeDecResolver != null)
                MergeDeclarations(
                    mergeTree.MergeResult, srcTree, dstTree, dstBuilder);

            // This runs after declaration merging, so that the destination tree it stores or
            // rebuilds includes the conflicts solved there.
            SetResultTree(dstBuilder, dstTree);

            return mergeTree.MergeResult;
        }

        /// <summary>
        /// Solved conflicts are placed first. The dependency lists are then appended, not replaced,
        /// and AddDifferences ignores null or empty input.
        /// </summary>
        void AdjustResult(
            SemanticMergeResult result,
            IList<Difference> addDependencies,
            IList<Difference> moveDependencies)
        {
            AddSolvedConflictsToResult(result);

            result.AddDifferences(addDependencies, result.AddDependencies);
            result.AddDifferences(moveDependencies, result.MoveDependencies);
        }

        void MergeDeclarations(
            SemanticMergeResult result, TreeNode srcTree, TreeNode dstTree,
            MergeDstTreeBuilder dstBuilder)
        {
            mMergeDecResolver.MergeDeclarations(result, srcTree, dstTree);

            if (mMergeDecResolver.SolvedConflicts.Count == 0)
                return;

            // The newly solved conflicts join the source's solved list, so SetResultTree's
            // HasSolvedConflicts check sees them. They are then applied to dstTree in place.
            mMergeSource.PreviousSolvedConflicts.AddRange(
                mMergeDecResolver.SolvedConflicts);

            dstBuilder.ApplyConflicts(dstTree, mMergeDecResolver.SolvedConflicts);
        }

        /// <summary>
        /// When there are manual changes or solved conflicts, dstTree is stored as it is. Otherwise
        /// the builder's BuildTreeToChange output is stored.
        /// </summary>
        void SetResultTree(MergeDstTreeBuilder dstBuilder, TreeNode dstTree)
        {
            if (HasManualChanges() || HasSolvedConflicts())
            {
                mMergeSource.ResultTree = dstTree;
                return;
            }

            dstTree = dstBuilder.BuildTreeToChange(dstTree);
            mMergeSource.ResultTree = dstTree;
        }

        /// <summary>
        /// Each non-null solved conflict is matched to the result list for its kind. A conflict
        /// whose kind has no list is skipped.
        /// </summary>
        void AddSolvedConflictsToResult(SemanticMergeResult mergeResult)
        {
            List<Conflict> solvedConflicts = GetSolvedConflicts();

            if (solvedConflicts == null)
                return;

            foreach (Conflict conflict in solvedConflicts)
            {
                if (conflict == null)
                    continue;

                List<Conflict> conflictList = GetSolvedConflictList(
                    conflict, mergeResult);

                if (conflictList == null)
                    continue;

                IncludeSolvedConflict(conflict, conflictList);
            }
        }

        /// <summary>
        /// Picks a result list by conflict type, then by the source difference's type, and for
        /// change/delete also by the destination's type. For example, a ChangeDeleteConflict whose
        /// SrcDiff is Moved goes to MovedDeleted. If SrcDiff is none of Added, Changed or Moved and
        /// DstDiff is Changed, it goes to DeletedModified. Any case not matched returns null.
        /// </summary>
        List<Conflict> GetSolvedConflictList(Conflict conflict, SemanticMergeResult mergeResult)
        {
            if (conflict is DivergentMoveConflict)
                return mergeResult.DivergentMoved;

            if (conflict is CycleMovedConflict)
                return mergeResult.CycleMoved;

            if (conflict is ModifiedModifiedConflict)
                return mergeResult.ModifiedModified;

            if (conflict is EvilTwinConflict)
            {
                if (conflict.SrcDiff.Type == DifferenceType.Moved)
                    return mergeResult.MovedEvilTwins;

                return mergeResult.EvilTwins;
            }

            if (conflict is AddedMovedConflict)
            {
                if (conflict.SrcDiff.Type == DifferenceType.Moved)
                    return mergeResult.MovedAdded;

                return mergeResult.AddedMoved;
            }

            if (conflict is MoveSourceDeleteConflict)
            {
                if (conflict.SrcDiff.Type == DifferenceType.Moved)
                    return mergeResult.MovedSourceDeleted;

                return mergeResult.DeletedMovedSource;
            }

            if (conflict is ChangeDeleteConflict)
            {
                if (conflict.SrcDiff.Type == DifferenceType.Added)
                    return mergeResult.AddedDeleted;

                if (conflict.SrcDiff.Type == DifferenceType.Changed)
                    return mergeResult.ModifiedDeleted;

                if (conflict.SrcDiff.Type == DifferenceType.Moved)
                    return mergeResult.MovedDeleted;

                if (conflict.DstDiff.Type == DifferenceType.Added)
                    return mergeResult.DeletedAdded;

                if (conflict.DstDiff.Type == DifferenceType.Changed)
                    return mergeResult.DeletedModified;

                if (conflict.DstDiff.Type == DifferenceType.Moved)
                    return mergeResult.DeletedMoved;
            }

            return null;
        }

        /// <summary>
        /// Replaces the first element that Equals the solved conflict, keeping its position, or
        /// appends the conflict when none matches. Later equal elements are left as they are.
        /// </summary>
        void IncludeSolvedConflict(Conflict conflict, List<Conflict> conflictList)
        {
            for (int i = 0; i < conflictList.Count; i++)
            {
                if (conflict.Equals(conflictList[i]))
                {
                    conflictList[i] = conflict;
                    return;
                }
            }

            conflictList.Add(conflict);
        }

        /// <summary>
        /// With no solved conflicts the input tree is returned untouched. With manual changes the
        /// conflicts are applied to the given tree directly. Otherwise they are applied to the tree
        /// from BuildTreeToChange.
        /// </summary>
        TreeNode ApplyConflictsResolutionsOnDst(MergeDstTreeBuilder dstBuilder, TreeNode dstTree)
        {
            if (!HasSolvedConflicts())
                return dstTree;

            if (!HasManualChanges())
                dstTree = dstBuilder.BuildTreeToChange(dstTree);

            dstBuilder.ApplyConflicts(dstTree, GetSolvedConflicts());
            return dstTree;
        }

        /// <summary>
        /// Unlike the destination side, the source tree is always rebuilt before conflicts are
        /// applied, whether or not there are manual changes.
        /// </summary>
        TreeNode ApplyConflictsResolutionsOnSrc(MergeSrcTreeBuilder srcBuilder, TreeNode srcTree)
        {
            if (!HasSolvedConflicts())
                return srcTree;

            srcTree = srcBuilder.BuildTreeToChange(srcTree);

            srcBuilder.ApplyConflicts(srcTree, GetSolvedConflicts());
            return srcTree;
        }

        /// <summary>
        /// The destination builder is always returned, unconfigured when nothing was solved,
        /// because its dependency getters and BuildTreeToChange are used later in every case. Its
        /// missing node restorer reads the source tree, and its deleted restorer reads the
        /// destination tree.
        /// </summary>
        MergeDstTreeBuilder GetMergeDstTreeBuilder(
            TreeNode baseTree, TreeNode srcTree, TreeNode dstTree)
        {
            MergeDstTreeBuilder dstBuilder = new MergeDstTreeBuilder();

            if (!HasSolvedConflicts())
                return dstBuilder;

            dstBuilder.EnableMissingNodeRestorer(baseTree, srcTree);

            dstBuilder.EnableMovedNodeFinder(
                baseTree,
                mMergeSource.DstManualMatches,
                mTextSettings, mFormatter);

            dstBuilder.EnableDeletedRestorer(dstTree);

            return dstBuilder;
        }

        /// <summary>
        /// This mirrors the destination side with the trees swapped, but returns null when nothing
        /// was solved before.
        /// </summary>
        MergeSrcTreeBuilder GetMergeSrcTreeBuilder(
            TreeNode baseTree, TreeNode srcTree, TreeNode dstTree)
        {
            if (!HasSolvedConflicts())
                return null;

            MergeSrcTreeBuilder srcBuilder = new MergeSrcTreeBuilder();

            srcBuilder.EnableMissingNodeRestorer(baseTree, dstTree);

            srcBuilder.EnableMovedNodeFinder(
                baseTree, mMergeSource.SrcManualMatches,
                mTextSettings, mFormatter);

            srcBuilder.EnableDeletedRestorer(srcTree);

            return srcBuilder;
        }

        bool HasManualChanges()
        {
            return mMergeSource.ManualChanges != null &&
                mMergeSource.ManualChanges.Count != 0;
        }

        /// <summary>
        /// Null and empty both count as having no solved conflicts.
        /// </summary>
        bool HasSolvedConflicts()
        {
            return mMergeSource.PreviousSolvedConflicts != null &&
              mMergeSource.PreviousSolvedConflicts.Count > 0;
        }

        List<Conflict> GetSolvedConflicts()
        {
            return mMergeSource.PreviousSolvedConflicts;
        }


        readonly SemanticMergeSource mMergeSource;
        readonly TextComparer.Settings mTextSettings;
        readonly IFormatter mFormatter;
        readonly AutomaticMergeDeclarationsResolver mMergeDecResolver;
    }
}
