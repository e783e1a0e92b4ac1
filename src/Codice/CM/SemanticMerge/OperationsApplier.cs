/*
 * Replays one merge difference at a time onto the result tree, choosing by difference type whether
 * TreeOperations adds, deletes, moves or changes a node. Before an added, changed or
 * parent-changing moved declaration is placed, its indentation is adjusted to where it lands;
 * added nodes compare the source tree with the result tree, and the others use only the result
 * tree. Ids of declarations modified on both sides are collected once at construction from the
 * modified/modified conflicts and passed to the move fix. Added and changed declarations are
 * cloned, and the indentation fix works on the clone, not on the declaration held by the
 * difference.
 */
using System;
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class OperationsApplier
    {
        public OperationsApplier(
            TreeNode srcTree, TreeNode resultTree, List<Conflict> modifiedModifiedConflicts)
        {
            mSrcTree = srcTree;
            mResultTree = resultTree;
            mModifiedDeclarationsInBothContributors =
                GetModifiedDeclarationsInBothContributors(modifiedModifiedConflicts);
            mTreeOperations = new TreeOperations();
        }

        /// <summary>
        /// A null difference is ignored; an unknown type throws NotImplementedException. tabSpaces
        /// is used only by the indentation fixes.
        /// </summary>
        public void ApplyOperation(Difference diff, int tabSpaces)
        {
            if (diff == null)
                return;

            switch (diff.Type)
            {
                case DifferenceType.Added:
                    ApplyAdded(diff, tabSpaces);
                    break;
                case DifferenceType.Deleted:
                    ApplyDeleted(diff);
                    break;
                case DifferenceType.Moved:
                    ApplyMoved(diff as DiffMoved, tabSpaces);
                    break;
                case DifferenceType.Changed:
                    ApplyChanged(diff as DiffChanged, tabSpaces);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Collects the destination-side declaration id of each conflict. The list is enumerated
        /// directly, so the constructor needs a non-null list.
        /// </summary>
        List<long> GetModifiedDeclarationsInBothContributors(List<Conflict> modifiedModifiedConflicts)
        {
            List<long> result = new List<long>();

            foreach (Conflict conflict in modifiedModifiedConflicts)
            {
                result.Add(conflict.DstDiff.Declaration.Id);
            }

            return result;
        }

        void ApplyAdded(Difference added, int tabSpaces)
        {
            Declaration addedDeclaration = DeclarationCloner.Clone(added.Declaration);

            // Compares the parent as it stands in the source tree with the same parent in the
            // result tree; if either lookup fails, the clone keeps its indentation.
            FixAddedDeclarationIndentationIfNeeded(
                mTreeOperations,
                mSrcTree,
                mResultTree,
                added.ParentId,
                addedDeclaration,
                tabSpaces);

            TreeNode addedNode = new TreeNode(addedDeclaration);

            mTreeOperations.AddNodeCompletingMissingPositionsIfNeeded(
                addedNode, added.ParentId, added.Position, mResultTree);
        }

        void ApplyDeleted(Difference deleted)
        {
            // Removal is keyed by declaration id and parent id, and no indentation is involved.
            mTreeOperations.RemoveNode(deleted.Declaration.Id, deleted.ParentId, mResultTree);
        }

        void ApplyChanged(DiffChanged changed, int tabSpaces)
        {
            Declaration changedDeclaration = DeclarationCloner.Clone(changed.Declaration);

            // The original changed declaration is the reference, and the node the result tree
            // holds under the same id is the target context.
            FixChangedDeclarationIndentationIfNeeded(
                mTreeOperations,
                mResultTree,
                changed.Declaration,
                changedDeclaration,
                tabSpaces);

            // The replacement comes after the fix because the fix reads the node currently in the
            // result tree for that id.
            mTreeOperations.ReplaceDeclaration(
                changed.BaseDeclaration,
                changedDeclaration,
                mResultTree);
        }

        void ApplyMoved(DiffMoved moved, int tabSpaces)
        {
            // Only moves whose type includes ParentChanged are reindented; moves without a parent
            // change go straight to the tree move.
            if (MovedTypesOperator.ContainsAny(moved.MovedType, MovedType.ParentChanged))
            {
                FixMovedDeclarationIndentationIfNeeded(
                    mTreeOperations,
                    mResultTree,
                    moved,
                    mModifiedDeclarationsInBothContributors,
                    tabSpaces);
            }

            mTreeOperations.MoveNodeCompletingMissingPositionsIfNeeded(
                moved.Declaration.Identifier, moved.ParentId, moved.Position,
                moved.BaseDeclaration.Id, moved.BaseParentId, moved.MovedType, mResultTree);
        }

        static void FixAddedDeclarationIndentationIfNeeded(
            TreeOperations treeOperations,
            TreeNode srcTree,
            TreeNode resultTree,
            long parentId,
            Declaration declarationToFix,
            int tabSpaces)
        {
            TreeNode srcParentNode = treeOperations.FindNode(srcTree, parentId);
            if (srcParentNode == null)
                return;

            TreeNode resultParentNode = treeOperations.FindNode(resultTree, parentId);
            if (resultParentNode == null)
                return;

            IndentationFixer.FixDeclarationIndentation(
                declarationToFix,
                srcParentNode.Declaration,
                resultParentNode.Declaration,
                tabSpaces);
        }

        static void FixChangedDeclarationIndentationIfNeeded(
            TreeOperations treeOperations,
            TreeNode resultTree,
            Declaration changedDeclaration,
            Declaration declarationToFix,
            int tabSpaces)
        {
            TreeNode resultNode = treeOperations.FindNode(resultTree, changedDeclaration.Id);
            if (resultNode == null)
                return;

            IndentationFixer.FixDeclarationIndentation(
                declarationToFix,
                changedDeclaration,
                resultNode.Declaration,
                tabSpaces);
        }

        static void FixMovedDeclarationIndentationIfNeeded(
            TreeOperations treeOperations,
            TreeNode resultTree,
            DiffMoved moved,
            List<long> modifiedDeclarationsInBothContributors,
            int tabSpaces)
        {
            // All three lookups are by id in the result tree; a miss on any of them leaves the
            // indentation unchanged.
            TreeNode nodeToFix = treeOperations.FindNode(resultTree, moved.Declaration.Id);
            if (nodeToFix == null)
                return;

            TreeNode oldParentNode = treeOperations.FindNode(resultTree, moved.BaseParentId);
            if (oldParentNode == null)
                return;

            TreeNode newParentNode = treeOperations.FindNode(resultTree, moved.ParentId);
            if (newParentNode == null)
                return;

            // Reindents the whole subtree from the old parent's context to the new parent's, and
            // hands the fixer the ids modified on both sides.
            IndentationFixer.FixTreeIndentation(
                nodeToFix,
                oldParentNode.Declaration,
                newParentNode.Declaration,
                modifiedDeclarationsInBothContributors,
                tabSpaces);
        }

        TreeOperations mTreeOperations;
        TreeNode mSrcTree;
        TreeNode mResultTree;
        List<long> mModifiedDeclarationsInBothContributors;
    }
}
