/*
 * Partitions the items touched by multi-file moves into refactor groups, so that items connected
 * through any chain of moves share one group. A dictionary from item id to group is the shared
 * state. Each move joins a new item to the group of an already placed item, merges two groups when
 * both ends are placed, or starts a new two-item group. The returned list holds only the groups
 * that survive merging.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public class RefactorGroupsCalculator
    {
        public static List<RefactorGroup> GenerateRefactorGroups(
            List<Difference> moves,
            Language language,
            IDeclarationItemDescriptor declarationItemDescriptor)
        {
            var refactorGroups = new List<RefactorGroup>();

            if (moves.Count == 0)
                return refactorGroups;

            var refactorGroupByItemId = new Dictionary<long, RefactorGroup>();

            // The foreach casts each Difference to DiffMoved, so a list holding any other
            // Difference type throws InvalidCastException.
            foreach (DiffMoved diffMoved in moves)
            {
                // Moves within a single file do not contribute to any group.
                if (!diffMoved.IsMultiFile())
                    continue;

                long srcItemId = declarationItemDescriptor.GetItemId(diffMoved.BaseDeclaration);
                long dstItemId = declarationItemDescriptor.GetItemId(diffMoved.Declaration);

                RefactorGroup srcRefactorGroup;
                RefactorGroup dstRefactorGroup;
                RefactorGroup refactorGroup;

                // Example: moves A->B and C->D form two groups. A later move B->C finds B in the
                // first group and C in the second, so the second group's ids are merged into the
                // first and the second group is removed.
                if (refactorGroupByItemId.TryGetValue(srcItemId, out srcRefactorGroup))
                {
                    RefactorGroup itemRefactorGroup;

                    if (refactorGroupByItemId.TryGetValue(dstItemId, out itemRefactorGroup))
                    {
                        // Both ends already in the same group means the move adds no new link.
                        if (srcRefactorGroup != itemRefactorGroup)
                        {
                            UnifyRefactorGroups(
                                srcRefactorGroup,
                                itemRefactorGroup,
                                refactorGroupByItemId);
                            // After unifying, every id of the absorbed group maps to
                            // srcRefactorGroup, so dropping it from the list loses no items.
                            refactorGroups.Remove(itemRefactorGroup);
                        }
                    }
                    else
                    {
                        srcRefactorGroup.ItemIds.Add(dstItemId);
                        refactorGroupByItemId.Add(dstItemId, srcRefactorGroup);
                    }

                    continue;
                }

                if (refactorGroupByItemId.TryGetValue(dstItemId, out dstRefactorGroup))
                {
                    // Only the destination is known, so the source joins the destination's group,
                    // which keeps its original language.
                    dstRefactorGroup.ItemIds.Add(srcItemId);
                    refactorGroupByItemId.Add(srcItemId, dstRefactorGroup);
                    continue;
                }

                // Neither end is placed yet, so both ids map to a fresh group tagged with this
                // call's language.
                refactorGroup = CreateRefactorGroup(srcItemId, dstItemId);
                refactorGroup.Language = language;
                refactorGroupByItemId.Add(srcItemId, refactorGroup);
                refactorGroupByItemId.Add(dstItemId, refactorGroup);
                refactorGroups.Add(refactorGroup);
            }

            return refactorGroups;
        }

        static RefactorGroup CreateRefactorGroup(
            long srcId, long dstId)
        {
            RefactorGroup result = new RefactorGroup();
            result.ItemIds.Add(srcId);
            result.ItemIds.Add(dstId);
            return result;
        }

        static void UnifyRefactorGroups(
            RefactorGroup srcRefactorGroup,
            RefactorGroup dstRefactorGroup,
            Dictionary<long, RefactorGroup> itemIdRefactorGroupCache)
        {
            // Groups are disjoint because each id maps to one group, so this AddRange adds no
            // duplicates.
            srcRefactorGroup.ItemIds.AddRange(dstRefactorGroup.ItemIds);

            // dstRefactorGroup.ItemIds is a separate list, so iterating it is unaffected by the
            // AddRange above.
            foreach (long itemId in dstRefactorGroup.ItemIds)
            {
                itemIdRefactorGroupCache[itemId] = srcRefactorGroup;
            }
        }
    }
}
