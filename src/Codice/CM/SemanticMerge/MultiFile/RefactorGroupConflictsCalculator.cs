/*
 * Runs multi-file diffing for merges in stages. First all candidate contributors of each language
 * are diffed together. Refactor groups are then taken from the moves found, and the contributors
 * of each group are diffed again and stored per group, to be looked up later by item id. Each
 * stage's output is the next stage's input, and every loop checks the optional cancel token and
 * returns early, leaving the output collections partly filled.
 */
using System.Collections.Generic;

using Codice.Tree;
using Codice.Utils;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public static class RefactorGroupConflictsCalculator
    {
        /// <summary>
        /// Returns null when the item is in no group or its group has no stored diff; if several
        /// groups hold the item, the first in the list is used.
        /// </summary>
        public static SemanticDiffInfoPair GetRefactorGroupMultiFileDiffs(
            List<RefactorGroup> refactorGroups,
            Dictionary<RefactorGroup, SemanticDiffInfoPair> refactorGroupMultiFileDiffs,
            long itemId)
        {
            RefactorGroup refactorGroup = GetRefactorGroupFromItem(refactorGroups, itemId);

            if (refactorGroup == null)
            {
                return null;
            }

            SemanticDiffInfoPair multiFileDiffs;

            if (!refactorGroupMultiFileDiffs.TryGetValue(refactorGroup, out multiFileDiffs))
            {
                return null;
            }

            return multiFileDiffs;
        }

        public static void CalculateMultiFileDiffsByLanguage(
            List<SemanticDiffInfoPair> multiFileDiffs,
            Dictionary<Language, List<MergeMoveContributor>> possibleMoveContributors,
            TextComparer.Settings textSettings,
            CancelToken cancelToken)
        {
            foreach (KeyValuePair<Language, List<MergeMoveContributor>> kp in possibleMoveContributors)
            {
                if (IsCancelled(cancelToken))
                    return;

                // A language with exactly one contributor is skipped, since one file alone has
                // nothing to move to; an empty list is still diffed.
                if (kp.Value.Count == 1)
                    continue;

                multiFileDiffs.Add(MultiFileDifferencesCalculator.CalculateMultiFileDifferences(
                    kp.Value, kp.Key, textSettings));
            }
        }

        public static void CalculateRefactorGroups(
            List<RefactorGroup> refactorGroups,
            List<SemanticDiffInfoPair> multiFileDiffs,
            IDeclarationItemDescriptor declarationItemDescriptor,
            CancelToken cancelToken)
        {
            foreach (SemanticDiffInfoPair multiFileDiff in multiFileDiffs)
            {
                if (IsCancelled(cancelToken))
                    return;

                // Moves from both sides of the three-way diff are joined into one list before
                // grouping.
                refactorGroups.AddRange(
                    RefactorGroupsCalculator.GenerateRefactorGroups(
                        GetMoveDifferences(multiFileDiff),
                        GetLanguage(multiFileDiff),
                        declarationItemDescriptor));
            }
        }

        public static void CalculateMultiFileDiffsForRefactorGroups(
             Dictionary<RefactorGroup, SemanticDiffInfoPair> refactorGroupMultiFileDiffs,
             Dictionary<Language, List<MergeMoveContributor>> possibleMoveContributors,
             List<RefactorGroup> refactorGroups,
             TextComparer.Settings textSettings,
             CancelToken cancelToken)
        {
            foreach (RefactorGroup refactorGroup in refactorGroups)
            {
                if (IsCancelled(cancelToken))
                    return;

                List<MergeMoveContributor> moveContributors = new List<MergeMoveContributor>();

                // The indexer throws KeyNotFoundException when the group's language has no entry
                // in possibleMoveContributors.
                foreach (MergeMoveContributor contributor in possibleMoveContributors[refactorGroup.Language])
                {
                    // Contributors keep the order of the language's list, not the order of
                    // ItemIds, which fixes the file ids they get in the combined trees.
                    if (refactorGroup.ItemIds.Contains(contributor.ItemId))
                    {
                        moveContributors.Add(contributor);
                    }
                }

                if (IsCancelled(cancelToken))
                    return;

                // Dictionary.Add throws ArgumentException if the same group instance appears twice
                // in refactorGroups.
                refactorGroupMultiFileDiffs.Add(
                    refactorGroup,
                    MultiFileDifferencesCalculator.CalculateMultiFileDifferences(
                        moveContributors, refactorGroup.Language, textSettings));
            }
        }

        static RefactorGroup GetRefactorGroupFromItem(
            List<RefactorGroup> refactorGroups, long itemId)
        {
            // A null group list is treated like an empty one.
            if(refactorGroups == null)
            {
                return null;
            }

            foreach (RefactorGroup group in refactorGroups)
            {
                if (group.ItemIds.Contains(itemId))
                {
                    return group;
                }
            }
            return null;
        }

        static List<Difference> GetMoveDifferences(SemanticDiffInfoPair multiFileDiffs)
        {
            List<Difference> result = new List<Difference>();

            result.AddRange(multiFileDiffs.SrcDiffResult.Moved);
            result.AddRange(multiFileDiffs.DstDiffResult.Moved);

            return result;
        }

        static Language GetLanguage(SemanticDiffInfoPair multiFileDiffs)
        {
            return multiFileDiffs.Language;
        }

        /// <summary>
        /// A null token means the work can never be cancelled.
        /// </summary>
        static bool IsCancelled(CancelToken cancelToken)
        {
            if (cancelToken == null)
                return false;

            return cancelToken.IsCancelled();
        }
    }
}
