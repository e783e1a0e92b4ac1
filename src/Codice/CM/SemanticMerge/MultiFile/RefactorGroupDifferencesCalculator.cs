/*
 * Builds and looks up multi-file diffs for groups of items linked by moves.
 * CalculateMultiFileDiffsByLanguage makes one diff per language from the candidate move
 * contributors, and CalculateRefactorGroups turns the moves in those diffs into refactor groups.
 * CalculateMultiFileDiffsForRefactorGroups then computes one diff per group from the contributors
 * whose item belongs to it. GetRefactorGroupMultiFileDiffs finds the stored diff for an item. Each
 * loop checks the cancel token and returns early, leaving its output collection partly filled.
 */
using System.Collections.Generic;

using Codice.Utils;
using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public static class RefactorGroupDifferencesCalculator
    {
        /// <summary>
        /// Returns null when no group contains the item and also when the group has no entry in the
        /// map. The first group in list order that contains itemId wins.
        /// </summary>
        public static SemanticDiffInfo GetRefactorGroupMultiFileDiffs(
            List<RefactorGroup> refactorGroups,
            Dictionary<RefactorGroup, SemanticDiffInfo> refactorGroupMultiFileDiffs,
            long itemId)
        {
            RefactorGroup refactorGroup = GetRefactorGroupFromItem(refactorGroups, itemId);

            if (refactorGroup == null)
                return null;

            SemanticDiffInfo multiFileDiffInfo;

            if (!refactorGroupMultiFileDiffs.TryGetValue(refactorGroup, out multiFileDiffInfo))
                return null;

            return multiFileDiffInfo;
        }

        public static void CalculateMultiFileDiffsByLanguage(
            List<SemanticDiffInfo> multiFileDiffs,
            Dictionary<Language, List<MoveContributor>> possibleMoveContributors,
            TextComparer.Settings textSettings,
            CancelToken cancelToken)
        {
            foreach (KeyValuePair<Language, List<MoveContributor>> pair in possibleMoveContributors)
            {
                if (IsCancelled(cancelToken))
                    return;

                // Only lists with exactly one contributor are skipped; an empty list still goes to
                // CalculateMultiFileDifferences.
                if (pair.Value.Count == 1)
                    continue;

                multiFileDiffs.Add(MultiFileDifferencesCalculator.CalculateMultiFileDifferences(
                    pair.Value, pair.Key, textSettings));
            }
        }

        public static void CalculateRefactorGroups(
            List<RefactorGroup> refactorGroups,
            List<SemanticDiffInfo> multiFileDiffs,
            IDeclarationItemDescriptor declarationItemDescriptor,
            CancelToken cancelToken)
        {
            foreach (SemanticDiffInfo semanticDiffInfo in multiFileDiffs)
            {
                if (IsCancelled(cancelToken))
                    return;

                // Each resulting group carries the diff's language, which later selects its
                // contributor list in CalculateMultiFileDiffsForRefactorGroups.
                refactorGroups.AddRange(RefactorGroupsCalculator.GenerateRefactorGroups(
                    semanticDiffInfo.DiffResult.Moved,
                    semanticDiffInfo.Language,
                    declarationItemDescriptor));
            }
        }

        public static void CalculateMultiFileDiffsForRefactorGroups(
            Dictionary<RefactorGroup, SemanticDiffInfo> refactorGroupMultiFileDiffs,
            Dictionary<Language, List<MoveContributor>> possibleMoveContributors,
            List<RefactorGroup> refactorGroups,
            TextComparer.Settings textSettings,
            CancelToken cancelToken)
        {
            foreach (RefactorGroup refactorGroup in refactorGroups)
            {
                if (IsCancelled(cancelToken))
                    return;

                List<MoveContributor> refactorGroupMoveContributors = new List<MoveContributor>();

                // The indexer throws KeyNotFoundException if the group's language has no entry in
                // possibleMoveContributors.
                foreach (MoveContributor moveContributor in possibleMoveContributors[refactorGroup.Language])
                {
                    if (!refactorGroup.ItemIds.Contains(moveContributor.ItemId))
                        continue;

                    refactorGroupMoveContributors.Add(moveContributor);
                }

                // Checked again after filtering so a cancel skips the diff computation for this
                // group.
                if (IsCancelled(cancelToken))
                    return;

                // Dictionary.Add throws if the same group appears twice in refactorGroups or was
                // already added to the map.
                refactorGroupMultiFileDiffs.Add(
                    refactorGroup,
                    MultiFileDifferencesCalculator.CalculateMultiFileDifferences(
                        refactorGroupMoveContributors,
                        refactorGroup.Language,
                        textSettings));
            }
        }

        static RefactorGroup GetRefactorGroupFromItem(List<RefactorGroup> refactorGroups, long itemId)
        {
            if (refactorGroups == null)
                return null;

            foreach (RefactorGroup refactorGroup in refactorGroups)
            {
                if (!refactorGroup.ItemIds.Contains(itemId))
                    continue;

                return refactorGroup;
            }

            return null;
        }

        static bool IsCancelled(CancelToken cancelToken)
        {
            // A null token means the work cannot be cancelled.
            if (cancelToken == null)
                return false;

            return cancelToken.IsCancelled();
        }
    }
}
