/*
 * Turns a merge tree result and its solved conflicts into a flat array of per-item merge changes,
 * each with the source revision it takes. GetRevisionMerges runs the fill steps in a fixed order,
 * and each step funnels through AppendRevisionMergeForDiff, which drops items the IChangedChecker
 * does not report as changed and files the rest into one of three per-item dictionaries. Those
 * dictionaries resolve collisions: a later move replaces an earlier one, the first delete wins and
 * evicts moves and changes already recorded, and a second change keeps the first change's type
 * with the newer revision. So the call order decides the outcome for items reached by several
 * steps.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public static class MergeToRevisionMergeCalculator
    {
        public static MergeChange[] GetRevisionMerges(
            MergeTreeResult mergeTreeResult,
            MergeConflictArray solvedConflicts,
            IChangedChecker changedChecker,
            ITreeRevisionProvider treeProvider,
            DeletedTreeRestorer deletedRestorer)
        {
            // A null tree result yields null rather than an empty array; a null solvedConflicts is
            // allowed and only skips both conflict steps.
            if (mergeTreeResult == null)
                return null;

            RevisionMerges revisionMerges = new RevisionMerges();

            // ToApply
            FillDirectoryConflicts(
                solvedConflicts, changedChecker, treeProvider, deletedRestorer, revisionMerges);

            FillCopyMerges(mergeTreeResult.AddDependencies, changedChecker, revisionMerges);
            FillMoveMerges(mergeTreeResult.MoveDependencies, changedChecker, revisionMerges);
            FillCopyMerges(mergeTreeResult.AddsToApply, changedChecker, revisionMerges);

            // Deletes come after every copy and dependency move, so those entries for a deleted
            // item are discarded; entries added after this point are stored without looking at
            // DeletedByItem.
            FillDeleteMerges(mergeTreeResult, changedChecker, revisionMerges);
            FillMoveMerges(mergeTreeResult.MovesToApply, changedChecker, revisionMerges);

            FillReplaceMerges(mergeTreeResult, changedChecker, revisionMerges);
            // File conflicts come last, so for an item already recorded as Replaced by
            // FillReplaceMerges, the Merged entry keeps the Replaced type but takes the later
            // entry's revision.
            FillFileConflicts(solvedConflicts,
                changedChecker, revisionMerges);

            return BuildMergeChangeArray(revisionMerges);
        }

        static MergeChange[] BuildMergeChangeArray(
            RevisionMerges revisionMerges)
        {
            // The layout is all changed entries, then deletes, then moves; for example 2 changes,
            // 1 delete and 3 moves give an array of 6 with the delete at index 2 and the moves at
            // 3 to 5.
            MergeChange[] result = new MergeChange[
                revisionMerges.ChangedyItem.Count +
                revisionMerges.DeletedByItem.Count +
                revisionMerges.MovedByItem.Count];

            if (revisionMerges.ChangedyItem.Count > 0)
                revisionMerges.ChangedyItem.Values.CopyTo(result, 0);

            if (revisionMerges.DeletedByItem.Count > 0)
                revisionMerges.DeletedByItem.Values.CopyTo(result,
                    revisionMerges.ChangedyItem.Count);

            if (revisionMerges.MovedByItem.Count > 0)
                revisionMerges.MovedByItem.Values.CopyTo(result,
                    revisionMerges.ChangedyItem.Count + revisionMerges.DeletedByItem.Count);

            return result;
        }

        /// <summary>
        /// Expands each solved directory conflict through MergeToDirectoryConflictOperations into
        /// undo operations and operations to apply, recording the undos first. The scan ends at the
        /// first entry that is not a DirectoryConflict, so directory conflicts are expected at the
        /// front of the array; conflicts with a destination resolution add nothing.
        /// </summary>
        static void FillDirectoryConflicts (
            MergeConflictArray solvedConflicts,
            IChangedChecker changedChecker,
            ITreeRevisionProvider treeProvider,
            DeletedTreeRestorer deletedRestorer,
            RevisionMerges revisionMerges)
        {
            if (solvedConflicts == null)
                return;

            for (int i = 0; i < solvedConflicts.Count; i++)
            {
                DirectoryConflict dirConflict = solvedConflicts[i] as DirectoryConflict;
                if (dirConflict == null)
                    return;

                if (dirConflict.HasDestinationResolution())
                    continue;

                List<Difference> diffsToApply = new List<Difference>();
                List<Difference> undoOperations = new List<Difference>();

                MergeToDirectoryConflictOperations.CalculateDirectoryConflictOperations(
                    dirConflict, deletedRestorer, diffsToApply, undoOperations);

                foreach (Difference opToUndo in undoOperations)
                {
                    FillUndoOperation(opToUndo, changedChecker, treeProvider, revisionMerges);
                }

                foreach (Difference opToApply in diffsToApply)
                {
                    // The restorer is told about the delete before it is appended, even when the
                    // checker then filters the item out.
                    if (opToApply.Status == Difference.DiffNodeStatus.Deleted)
                        deletedRestorer.AddAppliedDeletedItem(opToApply.ItemId);

                    AppendRevisionMergeForDiff(opToApply,
                        GetMergeChangeTypeFromOpToApply(opToApply),
                        changedChecker,
                        revisionMerges);
                }
            }
        }

        /// <summary>
        /// Maps an undo operation to the change that reverses it: an undone add becomes a delete,
        /// an undone move is recorded as a move, and an undone delete is restored; any other status
        /// throws NotSupportedException.
        /// </summary>
        static void FillUndoOperation(
            Difference opToUndo,
            IChangedChecker changedChecker,
            ITreeRevisionProvider treeProvider,
            RevisionMerges revisionMerges)
        {
            if (opToUndo.Status == Difference.DiffNodeStatus.Added)
            {
                AppendRevisionMergeForDiff(opToUndo,
                    MergeChangeType.Deleted, changedChecker, revisionMerges);
                return;
            }

            if (opToUndo.Status == Difference.DiffNodeStatus.Moved)
            {
                AppendRevisionMergeForDiff(opToUndo,
                    MergeChangeType.Moved, changedChecker, revisionMerges);
                return;
            }

            if (opToUndo.Status != Difference.DiffNodeStatus.Deleted)
                throw new NotSupportedException(
                    "Not supported undo difference type " + opToUndo.Status.ToString());

            // A deleted xlink is restored as an Added change with no source revision.
            if (opToUndo is DiffXlinkChanged)
            {
                AppendRevisionMergeForDiff(opToUndo,
                    MergeChangeType.Added, changedChecker, revisionMerges);
                return;
            }

            // A checked-out revision is restored as a single copy without walking its tree.
            if (opToUndo.RevInfo.CheckedOut)
            {
                AppendRevisionMergeForDiff(opToUndo,
                    MergeChangeType.Copied, changedChecker, revisionMerges);
                return;
            }

            // Items the checker does not report as changed add nothing, and the tree lookup below
            // is skipped for them.
            if (!changedChecker.IsItemChanged(opToUndo.ItemId))
                return;

            TreeNode dirTree = treeProvider.GetTreeNode(opToUndo.RevInfo.Id);
            // A revision the provider does not know, or one without children, is restored as a
            // single copy; otherwise every node of the directory tree is visited and each one that
            // is both changed and copied is copied on its own.
            if (dirTree == null || !dirTree.HasChildren)
            {
                AppendRevisionMergeForDiff(opToUndo,
                    MergeChangeType.Copied, changedChecker, revisionMerges);
                return;
            }

            AppendRevisionMergeForCopiedTree(dirTree, changedChecker, revisionMerges);
        }

        /// <summary>
        /// Adds and changes become Copied for ordinary items, while for xlinks an add becomes Added
        /// and a change Replaced; deletes and moves keep their kind and any other status throws.
        /// </summary>
        static MergeChangeType GetMergeChangeTypeFromOpToApply(Difference opToApply)
        {
            switch (opToApply.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return GetMergeChangeTypeForAdded(opToApply);

                case Difference.DiffNodeStatus.Deleted:
                    return MergeChangeType.Deleted;

                case Difference.DiffNodeStatus.Changed:
                    if (!(opToApply is DiffXlinkChanged))
                        return MergeChangeType.Copied;

                    return MergeChangeType.Replaced;

                case Difference.DiffNodeStatus.Moved:
                    return MergeChangeType.Moved;
            }

            throw new NotSupportedException(
                "Not supported apply difference type " + opToApply.Status.ToString());
        }

        /// <summary>
        /// Used for both AddDependencies and AddsToApply; each add becomes Copied, or Added for
        /// xlinks.
        /// </summary>
        static void FillCopyMerges(
            DifferenceArray adds, IChangedChecker changedChecker, RevisionMerges revisionMerges)
        {
            foreach (Difference add in adds)
            {
                // no need to copy shelve copied files - they are already there
                if (ShelveCopiedChecker.IsShelveAddedFile(add))
                    continue;

                AppendRevisionMergeForDiff(add,
                    GetMergeChangeTypeForAdded(add),
                    changedChecker, revisionMerges);
            }
        }

        static void FillDeleteMerges(
            MergeTreeResult mergeTreeResult,
            IChangedChecker changedChecker,
            RevisionMerges revisionMerges)
        {
            DifferenceArray deletesToApply = mergeTreeResult.DeletesToApply;

            foreach (Difference del in deletesToApply)
            {
                AppendRevisionMergeForDiff(del,
                    MergeChangeType.Deleted, changedChecker, revisionMerges);
            }
        }

        static void FillMoveMerges(
            DifferenceArray moves,
            IChangedChecker changedChecker,
            RevisionMerges revisionMerges)
        {
            // The foreach casts every element to DiffMoved, so the arrays passed here must hold
            // only moves.
            foreach (DiffMoved move in moves)
            {
                AppendRevisionMergeForDiff(move,
                    MergeChangeType.Moved, changedChecker, revisionMerges);
            }
        }

        /// <summary>
        /// Source-modified files are recorded as Replaced from their source difference, and FS
        /// protection differences are recorded as Replaced too.
        /// </summary>
        static void FillReplaceMerges(
            MergeTreeResult mergeTreeResult,
            IChangedChecker changedChecker,
            RevisionMerges revisionMerges)
        {
            MergeConflictArray filesConflicts = mergeTreeResult.FilesModifiedOnSource;

            foreach (FileConflict fileConflict in filesConflicts)
            {
                // no need to copy shelve copied files - they are already there
                if (ShelveCopiedChecker.IsShelveCopiedFile(fileConflict))
                    continue;

                AppendRevisionMergeForDiff(fileConflict.SrcDiff,
                    MergeChangeType.Replaced, changedChecker, revisionMerges);
            }

            DifferenceArray fsProtections = mergeTreeResult.FSProtectionsToApply;

            foreach (Difference fsProtection in fsProtections)
            {
                AppendRevisionMergeForDiff(fsProtection,
                    MergeChangeType.Replaced, changedChecker, revisionMerges);
            }
        }

        /// <summary>
        /// Walks solved conflicts from the end and stops at the first that is not an
        /// IntermediateFileConflict, so file conflicts are expected at the tail. A conflict whose
        /// result revision is the destination's own needs nothing; otherwise the source difference
        /// is recorded as Merged, or for a promoted shelve-copied file as Copied when the source
        /// was added and Replaced otherwise.
        /// </summary>
        static void FillFileConflicts(MergeConflictArray solvedConflicts,
            IChangedChecker changedChecker,
            RevisionMerges revisionMerges)
        {
            if (solvedConflicts == null)
                return;

            for (int i = solvedConflicts.Count - 1; i >= 0; i--)
            {
                IntermediateFileConflict iFileConflict = solvedConflicts[i] as IntermediateFileConflict;
                if (iFileConflict == null)
                    return;

                if (iFileConflict.ResultRevision.Id == iFileConflict.Dst.RevInfo.Id)
                    continue;

                MergeChangeType changeType = MergeChangeType.Merged;

                if (ShelveCopiedChecker.IsPromotedShelveCopiedFile(iFileConflict))
                {
                    changeType = iFileConflict.Src.Status == Difference.DiffNodeStatus.Added ?
                        MergeChangeType.Copied : MergeChangeType.Replaced;
                }

                AppendRevisionMergeForDiff(iFileConflict.SrcDiff,
                    changeType, changedChecker, revisionMerges);
            }
        }

        static MergeChangeType GetMergeChangeTypeForAdded(
            Difference added)
        {
            if (!(added is DiffXlinkChanged))
                return MergeChangeType.Copied;

            return MergeChangeType.Added;
        }

        /// <summary>
        /// Shared path for every fill step: null differences and items the checker does not report
        /// as changed are ignored, the rest are built into a MergeChange and filed by type.
        /// </summary>
        static void AppendRevisionMergeForDiff(
            Difference diff,
            MergeChangeType changeType,
            IChangedChecker changedChecker,
            RevisionMerges revisionMerges)
        {
            if (diff == null)
                return;

            if (!changedChecker.IsItemChanged(diff.ItemId))
                return;

            // A move of an item that was also copied becomes a copy, so it lands in the changed
            // dictionary instead of the moved one.
            if (changeType == MergeChangeType.Moved)
            {
                if (changedChecker.IsItemCopied(diff.ItemId))
                {
                    changeType = MergeChangeType.Copied;
                }
            }

            MergeChange revisionMerge = BuildRevisionMergeFromDiff(
                diff, changeType, changedChecker);

            AppendRevisionMerge(revisionMerge, revisionMerges);
        }

        /// <summary>
        /// Descent does not stop at nodes that are filtered out, so a changed, copied child under
        /// an unchanged directory is still recorded.
        /// </summary>
        static void AppendRevisionMergeForCopiedTree(
            TreeNode dirTree,
            IChangedChecker changedChecker,
            RevisionMerges revisionMerges)
        {
            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();
            pendingNodes.Enqueue(dirTree);

            while (pendingNodes.Count > 0)
            {
                TreeNode currentTreeNode = pendingNodes.Dequeue();

                AppendRevisionMergeForCopiedNode(
                    currentTreeNode,
                    changedChecker,
                    revisionMerges);

                if (!currentTreeNode.HasChildren)
                    continue;

                foreach (TreeNode childNode in currentTreeNode.Children)
                {
                    pendingNodes.Enqueue(childNode);
                }
            }
        }

        static void AppendRevisionMergeForCopiedNode(
            TreeNode node, IChangedChecker changedChecker,
            RevisionMerges revisionMerges)
        {
            if (!changedChecker.IsItemChanged(node.ItemId))
                return;

            if (!changedChecker.IsItemCopied(node.ItemId))
                return;

            // Copied tree nodes go straight to the changed dictionary, since they are only ever
            // Added or Copied.
            MergeChange revisionMerge = BuildRevisionMergeFromCopiedNode(node);
            AppendChangedRevisionMerge(revisionMerge, revisionMerges);
        }

        static MergeChange BuildRevisionMergeFromCopiedNode(
            TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return new MergeChange(node.ItemId, MergeChangeType.Added);

            return new MergeChange(node.ItemId,
                node.RevInfo.Id, MergeChangeType.Copied);
        }

        /// <summary>
        /// Picks the source revision: none for xlinks, -1 when only the FS protection changed,
        /// otherwise the revision id, or its parent id when the id is negative. For deletes, a
        /// revision the checker holds for the item takes precedence, under the same negative-id
        /// rule.
        /// </summary>
        static MergeChange BuildRevisionMergeFromDiff(
            Difference diff,
            MergeChangeType changeType,
            IChangedChecker changedChecker)
        {
            if (diff is DiffXlinkChanged)
                return new MergeChange(diff.ItemId, changeType);

            if (diff.OnlyChangedItemFsProtection)
                return new MergeChange(diff.RevInfo.ItemId, -1, changeType);

            // For example Id -3 with ParentId 120 yields 120, while Id 45 yields 45.
            long parentRev = diff.RevInfo.Id < 0 ?
                diff.RevInfo.ParentId : diff.RevInfo.Id;

            if (changeType != MergeChangeType.Deleted)
                return new MergeChange(diff.RevInfo.ItemId, parentRev, changeType);

            RevisionInfo deletedRevInfo;
            if (!changedChecker.TryGetDeletedRevision(
                    diff.ItemId, out deletedRevInfo))
            {
                return new MergeChange(diff.RevInfo.ItemId, parentRev, changeType);
            }

            long deletedRev = deletedRevInfo.Id < 0 ?
                deletedRevInfo.ParentId : deletedRevInfo.Id;

            return new MergeChange(diff.RevInfo.ItemId, deletedRev, changeType);
        }

        /// <summary>
        /// Moves and deletes have their own dictionaries; every other type, including Copied,
        /// Added, Replaced and Merged, goes to the changed dictionary.
        /// </summary>
        static void AppendRevisionMerge(
            MergeChange revisionMerge,
            RevisionMerges revisionMerges)
        {
            if (revisionMerge.Type == MergeChangeType.Moved)
            {
                AppendMovedRevisionMerge(revisionMerge, revisionMerges);
                return;
            }

            if (revisionMerge.Type == MergeChangeType.Deleted)
            {
                AppendDeletedRevisionMerge(revisionMerge, revisionMerges);
                return;
            }

            AppendChangedRevisionMerge(revisionMerge, revisionMerges);
        }

        static void AppendMovedRevisionMerge(
            MergeChange revisionMerge,
            RevisionMerges revisionMerges)
        {
            // A later move of the same item replaces the earlier one.
            revisionMerges.MovedByItem[revisionMerge.Item] = revisionMerge;
        }

        static void AppendDeletedRevisionMerge(
            MergeChange revisionMerge,
            RevisionMerges revisionMerges)
        {
            // The first delete recorded for an item wins; later ones are ignored.
            if (revisionMerges.DeletedByItem.ContainsKey(revisionMerge.Item))
                return;

            //other revision changes (not a delete) are not needed anymore if there is a delete
            //if deleted, there is no need to copy, there is no need to move...
            // just delete directly
            revisionMerges.MovedByItem.Remove(revisionMerge.Item);
            revisionMerges.ChangedyItem.Remove(revisionMerge.Item);
            revisionMerges.DeletedByItem[revisionMerge.Item] = revisionMerge;
        }

        /// <summary>
        /// A first entry, or one with the same type as the stored entry, is stored as is. Otherwise
        /// the revision comes from the new entry and the type from the stored one: an earlier
        /// Copied followed by a Replaced from revision 90 leaves Copied from 90.
        /// </summary>
        static void AppendChangedRevisionMerge(
            MergeChange revisionMerge,
            RevisionMerges revisionMerges)
        {
            MergeChange anyChangedMerge;
            if (!revisionMerges.ChangedyItem.TryGetValue(revisionMerge.Item, out anyChangedMerge))
            {
                revisionMerges.ChangedyItem[revisionMerge.Item] = revisionMerge;
                return;
            }

            if (anyChangedMerge.Type == revisionMerge.Type)
            {
                revisionMerges.ChangedyItem[revisionMerge.Item] = revisionMerge;
                return;
            }

            // keep the new revision but keep the operation type
            // of the change that was already registered
            revisionMerges.ChangedyItem[revisionMerge.Item] =
                new MergeChange(
                    revisionMerge.Item, revisionMerge.SourceRevisionId, anyChangedMerge.Type);
        }

        /// <summary>
        /// Accumulator for one GetRevisionMerges call, keyed by item id, so an item holds at most
        /// one entry in each dictionary.
        /// </summary>
        class RevisionMerges
        {
            internal Dictionary<object, MergeChange> MovedByItem = new Dictionary<object, MergeChange>();
            internal Dictionary<object, MergeChange> DeletedByItem = new Dictionary<object, MergeChange>();
            internal Dictionary<object, MergeChange> ChangedyItem = new Dictionary<object, MergeChange>();
        }

        /// <summary>
        /// Answers per item id whether it counts as changed, whether it was copied, and which
        /// revision a delete should use.
        /// </summary>
        public interface IChangedChecker
        {
            bool IsItemChanged(object itemId);
            bool IsItemCopied(object itemId);
            bool TryGetDeletedRevision(
                object itemId, out RevisionInfo delRevInfo);
        }

        /// <summary>
        /// A null result means the revision is unknown, and the calculator then copies a restored
        /// directory as a single item.
        /// </summary>
        public interface ITreeRevisionProvider
        {
            TreeNode GetTreeNode(long revId);
        }
    }
}
