/*
 * Splits the result of a multi-file diff back into per-file results by item descriptor.
 * GetMultiFileDifferences builds a new SemanticDiffInfo for one item from that item's file node in
 * each combined tree and from the multi-file moved and modified differences that touch the item.
 * UpdateWithMultiFileDifferences merges those differences into an existing per-file result
 * instead. Before adding the cross-file moves, it removes the added and deleted entries that those
 * moves account for, so one declaration does not appear twice.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    public class MultiFileSemanticDiffInfoUpdater
    {
        public static SemanticDiffInfo GetMultiFileDifferences(
            string itemDescriptor,
            SemanticDiffInfo multiFileDifferences)
        {
            // GetFileDeclarationNode searches only the direct children of each combined root and
            // yields null when no file node carries the descriptor; that null is passed on
            // unchanged.
            SemanticDiffInfo result = new SemanticDiffInfo(
                GetFileDeclarationNode(multiFileDifferences.SrcTree, itemDescriptor),
                GetFileDeclarationNode(multiFileDifferences.DstTree, itemDescriptor),
                new DiffResult(),
                multiFileDifferences.Language);

            // Only Moved and Modified are taken over; Added and Deleted entries of the combined
            // diff are left out of the per-item result.
            result.DiffResult.Moved.AddRange(
                GetMultiFileDifferencesForItemDescriptor(
                    multiFileDifferences.DiffResult.Moved, itemDescriptor));

            result.DiffResult.Modified.AddRange(
                GetMultiFileDifferencesForItemDescriptor(
                    multiFileDifferences.DiffResult.Modified, itemDescriptor));

            return result;
        }

        public static void UpdateWithMultiFileDifferences(
            string itemDescriptor,
            string path,
            SemanticDiffInfo semanticDiffInfo,
            DiffResult multiFileDifferences)
        {
            // Only the two root declarations are tagged here; their children keep whatever
            // descriptor they already had.
            DeclarationItemMarker.SetItemDescriptor(
                semanticDiffInfo.SrcTree.Declaration, itemDescriptor, path);
            DeclarationItemMarker.SetItemDescriptor(
                semanticDiffInfo.DstTree.Declaration, itemDescriptor, path);

            List<Difference> multiFileMovedDifferencesForItemDescriptor =
                GetMultiFileDifferencesForItemDescriptor(
                    multiFileDifferences.Moved, itemDescriptor);

            // Both clean-ups use the moves already filtered for this item, so a declaration moved
            // to or from another file shows up under Moved and not also under Added or Deleted.
            CleanAddedDifferences(
                semanticDiffInfo.DiffResult.Added,
                multiFileMovedDifferencesForItemDescriptor, itemDescriptor);

            CleanDeletedDifferences(
                semanticDiffInfo.DiffResult.Deleted,
                multiFileMovedDifferencesForItemDescriptor, itemDescriptor);

            semanticDiffInfo.DiffResult.Moved.AddRange(
                multiFileMovedDifferencesForItemDescriptor);

            semanticDiffInfo.DiffResult.Modified.AddRange(
                GetMultiFileDifferencesForItemDescriptor(
                    multiFileDifferences.Modified, itemDescriptor));
        }

        /// <summary>
        /// Removes every added entry that matches, by declaration type and identifier, a cross-file
        /// move whose current declaration is tagged with this item. When a removed entry is a
        /// container, its id is kept, and added entries whose ParentId equals that id are removed
        /// too. Example: if class Foo moved into this file, and both Foo and its method Bar with
        /// Bar's ParentId equal to Foo's id are listed as added, both entries go.
        /// </summary>
        static void CleanAddedDifferences(
            List<Difference> addedDiffs,
            List<Difference> multiFileMovedDifferences,
            string itemDescriptor)
        {
            if (addedDiffs.Count == 0)
            {
                return;
            }

            List<long> addedContainerIdsInOtherFile = new List<long>();

            foreach (DiffMoved diffMoved in multiFileMovedDifferences)
            {
                if (DeclarationItemMarker.GetItemDescriptor(diffMoved.Declaration) != itemDescriptor)
                {
                    continue;
                }

                Difference addedDiff = GetDifferenceForDeclaration(
                    addedDiffs, diffMoved.Declaration);

                if (addedDiff == null)
                {
                    continue;
                }

                if (ContainerDeclaration.IsContainer(addedDiff.Declaration))
                {
                    addedContainerIdsInOtherFile.Add(addedDiff.Declaration.Id);
                }

                addedDiffs.Remove(addedDiff);
            }

            // Walks backwards so that removing an entry does not shift the entries still to be
            // checked.
            for (int i = addedDiffs.Count - 1; i >= 0; i--)
            {
                Difference diff = addedDiffs[i];

                if (addedContainerIdsInOtherFile.Contains(diff.ParentId))
                {
                    addedDiffs.Remove(diff);
                }
            }
        }

        /// <summary>
        /// Same matching as CleanAddedDifferences, but on the base side of each move. Children of
        /// removed containers are not pruned here.
        /// </summary>
        static void CleanDeletedDifferences(
            List<Difference> deletedDiffs,
            List<Difference> multiFileMovedDifferences,
            string itemDescriptor)
        {
            if (deletedDiffs.Count == 0)
            {
                return;
            }

            foreach (DiffMoved diffMoved in multiFileMovedDifferences)
            {
                if (DeclarationItemMarker.GetItemDescriptor(diffMoved.BaseDeclaration) != itemDescriptor)
                {
                    continue;
                }

                Difference addedDiff = GetDifferenceForDeclaration(deletedDiffs, diffMoved.BaseDeclaration);

                if (addedDiff == null)
                    continue;

                deletedDiffs.Remove(addedDiff);
            }
        }

        static Difference GetDifferenceForDeclaration(List<Difference> differences, Declaration declaration)
        {
            foreach (Difference diff in differences)
            {
                if (!DeclarationComparer.EqualsType(diff.Declaration, declaration))
                {
                    continue;
                }

                if (diff.Declaration.Identifier != declaration.Identifier)
                {
                    continue;
                }

                return diff;
            }

            return null;
        }

        static List<Difference> GetMultiFileDifferencesForItemDescriptor(
            List<Difference> multiFileDifferences, string itemDescriptor)
        {
            List<Difference> result = new List<Difference>();

            // The foreach casts each element to DiffChanged, so an element of another type throws
            // InvalidCastException.
            foreach (DiffChanged diffChanged in multiFileDifferences)
            {
                // Only multi-file differences qualify, and a match on either the base or the
                // current side is enough, so a move between two files is returned for both of
                // them.
                if (!diffChanged.IsMultiFile())
                {
                    continue;
                }

                if (DeclarationItemMarker.GetItemDescriptor(diffChanged.BaseDeclaration) != itemDescriptor &&
                    DeclarationItemMarker.GetItemDescriptor(diffChanged.Declaration) != itemDescriptor)
                {
                    continue;
                }

                result.Add(diffChanged);
            }

            return result;
        }

        static TreeNode GetFileDeclarationNode(TreeNode tree, string itemDescriptor)
        {
            foreach (TreeNode child in tree.Children)
            {
                if (DeclarationItemMarker.GetItemDescriptor(child.Declaration) == itemDescriptor)
                {
                    return child;
                }
            }

            return null;
        }
    }
}
