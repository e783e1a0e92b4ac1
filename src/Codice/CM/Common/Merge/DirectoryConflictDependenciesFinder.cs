/*
 * Works out which extra operations a directory conflict's resolution drags in. First, for each
 * directory add being undone, it pulls from moveDependencies the moves whose source sits under
 * that directory. It then queues the operations to apply, the undo operations rewritten in forward
 * form, and those moves, and walks them breadth-first. Each add or move whose parent is a pending
 * add pulls that add in, and the add is queued in turn. The add and move pools shrink as entries
 * are claimed, and sharedAddDependencies keeps the claimed parent adds.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Merge
{
    internal static class DirectoryConflictDependenciesFinder
    {
        /// <summary>
        /// addDependencies and moveDependencies are changed in place: claimed entries are removed,
        /// and claimed parent adds are recorded in sharedAddDependencies by parent item id, where a
        /// later lookup for the same parent can still find them.
        /// </summary>
        internal static DirectoryConflicDependencies GetConflictDependencies(
            IList opsToApply,
            IList opsToUndo,
            DifferenceArray addDependencies,
            DifferenceArray moveDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            IItemLoadedChecker loadedChecker,
            IItemUnderFolderChecker underFolderChecker)
        {
            DirectoryConflicDependencies result = new DirectoryConflicDependencies();

            List<Difference> movesToApply = GetUndoOperationsDependencies(
                opsToUndo, moveDependencies, underFolderChecker);

            // Moves pulled in by undone adds go straight into the result and are also queued
            // below, so their own missing parents are searched.
            if (movesToApply != null && movesToApply.Count > 0)
                result.Moved.AddRange(movesToApply);

            Queue<Difference> candidates = GetOperationsToSearchDependencies(
                opsToApply, opsToUndo, movesToApply);

            FillDependencies(candidates, addDependencies, sharedAddDependencies,
                result, loadedChecker);

            return result;
        }

        static List<Difference> GetUndoOperationsDependencies(
            IList opsToUndo,
            DifferenceArray moveDependencies,
            IItemUnderFolderChecker underFolderChecker)
        {
            // With no undo operations or no move pool there is nothing to collect, and null is
            // returned rather than an empty list.
            if (IsEmptyList(opsToUndo))
                return null;

            if (IsEmptyList(moveDependencies))
                return null;

            List<Difference> result = new List<Difference>();
            foreach (Difference op in opsToUndo)
            {
                if (op.Status != Difference.DiffNodeStatus.Added)
                    continue;

                if (!op.IsDirectory)
                    continue;

                // Iterates backwards because matches are removed from moveDependencies in place; a
                // move is claimed when its source parent is the added directory or the checker
                // places it under it.
                for (int i = moveDependencies.Count - 1; i >= 0; i--)
                {
                    DiffMoved srcMove = (DiffMoved)moveDependencies[i];

                    if (!IsMoveSrcUnderFolder(
                            srcMove,
                            op.ItemId,
                            underFolderChecker))
                        continue;

                    result.Add(srcMove);
                    moveDependencies.RemoveAt(i);
                }

                // Moves whose source lies under another collected directory move, and not directly
                // in the added directory, go back to the move pool; this scans the whole
                // accumulated result, including moves from earlier undone adds.
                FilterMovesUnderMoveOnDependencies(
                    op, result, moveDependencies, underFolderChecker);
            }

            return result;
        }

        static Queue<Difference> GetOperationsToSearchDependencies(
            IList opsToApply,
            IList opsToUndo,
            List<Difference> movesToApply)
        {
            Queue<Difference> result = new Queue<Difference>();

            // Queue order is operations to apply, then undo operations in apply form, then
            // collected moves, and FillDependencies handles them in that order.
            if (!IsEmptyList(opsToApply))
                QueueCandidates(opsToApply, result);

            if (!IsEmptyList(opsToUndo))
                QueueCandidatesToUndo(opsToUndo, result);

            if (IsEmptyList(movesToApply))
                return result;

            QueueCandidates(movesToApply, result);

            return result;
        }

        static void FillDependencies(
            Queue<Difference> candiates,
            DifferenceArray addDependencies,
            Dictionary<object, Difference> sharedAddDependencies,
            DirectoryConflicDependencies dependencies,
            IItemLoadedChecker loadedChecker)
        {
            while (candiates.Count > 0)
            {
                Difference op = candiates.Dequeue();

                // Changed and Deleted statuses are skipped; every other status is checked for a
                // missing parent.
                if (!NeedCheckDependencies(op))
                    continue;

                Difference missingParent = GetMissingParent(op, sharedAddDependencies,
                    addDependencies, loadedChecker);

                if (missingParent == null)
                    continue;

                // Several children can share one parent, and this check keeps it once and stops it
                // from being queued again.
                if (dependencies.Added.Contains(missingParent))
                    continue;

                dependencies.Added.Add(missingParent);

                // Queuing the parent add finds its own missing parent next, climbing the tree;
                // e.g. adding a/b/c while a and a/b are pending pulls in a/b, then a.
                candiates.Enqueue(missingParent);
            }

            // Parents are found in breadth-first order, which does not match depth. Ordering
            // each add after its own parent add puts directories before their contents.
            SortParentsFirst(dependencies.Added);
        }

        /// <summary>
        /// Each entry is placed after its parent add when that parent is also in the list; e.g.
        /// [a/b, x, a] becomes [a, a/b, x].
        /// </summary>
        static void SortParentsFirst(IList added)
        {
            List<Difference> ordered = new List<Difference>();
            foreach (Difference add in added)
                AddParentsFirst(add, added, ordered);

            added.Clear();
            foreach (Difference add in ordered)
                added.Add(add);
        }

        static void AddParentsFirst(Difference add, IList added, List<Difference> ordered)
        {
            if (ordered.Contains(add))
                return;

            foreach (Difference parent in added)
            {
                // Only the first entry whose item id equals this add's parent id is followed, and
                // the recursion places it before this add is appended.
                if (parent == add || !parent.ItemId.Equals(add.ParentItemId))
                    continue;

                AddParentsFirst(parent, added, ordered);
                break;
            }

            ordered.Add(add);
        }

        static bool NeedCheckDependencies(Difference op)
        {
            if (op.Status == Difference.DiffNodeStatus.Changed)
                return false;

            if (op.Status == Difference.DiffNodeStatus.Deleted)
                return false;

            return true;
        }

        static Difference GetMissingParent(
            Difference op,
            Dictionary<object, Difference> sharedAddDependencies,
            DifferenceArray addDependencies,
            IItemLoadedChecker loadedChecker)
        {
            // Searches the unclaimed pool first, backwards since a hit is removed; a match moves
            // into sharedAddDependencies under the parent id and is returned.
            for (int i = addDependencies.Count - 1; i >= 0; i--)
            {
                Difference parent = (Difference)addDependencies[i];
                if (!op.ParentItemId.Equals(parent.ItemId))
                    continue;

                sharedAddDependencies[op.ParentItemId] = parent;
                addDependencies.RemoveAt(i);
                return parent;
            }

            Difference dependency;
            // A parent claimed earlier is reused unless the checker reports the parent item
            // already loaded at the parent path, in which case no dependency is returned.
            if (!sharedAddDependencies.TryGetValue(
                op.ParentItemId, out dependency))
                return null;

            if (loadedChecker.IsItemLoaded(
                MergePathOperations.GetParent(op.Path), op.ParentItemId))
                return null;

            return dependency;
        }

        static bool IsMoveSrcUnderFolder(
            DiffMoved mv,
            object folderId,
            IItemUnderFolderChecker underFolderChecker)
        {
            // A direct child of the folder is detected by id alone; deeper nesting is left to the
            // checker, using the move's source parent path.
            if (mv.SrcParentItemId.Equals(folderId))
                return true;

            return underFolderChecker.IsItemUnderFolder(
                MergePathOperations.GetParent(mv.SrcPath),
                mv.SrcParentItemId,
                folderId);
        }

        static bool IsEmptyList(ICollection list)
        {
            return list == null || list.Count == 0;
        }

        static void FilterMovesUnderMoveOnDependencies(
            Difference add,
            List<Difference> dependencies,
            DifferenceArray movesToApply,
            IItemUnderFolderChecker underFolderChecker)
        {
            // With zero or one collected move there is no other move to nest under.
            if (dependencies == null || dependencies.Count <= 1)
                return;

            for (int i = dependencies.Count - 1; i >= 0; i--)
            {
                DiffMoved mv = (DiffMoved)dependencies[i];

                if (!IsMoveUnderMoveDependency(mv, add, dependencies, underFolderChecker))
                    continue;

                dependencies.RemoveAt(i);

                movesToApply.Add(mv);
            }
        }

        static bool IsMoveUnderMoveDependency(
            DiffMoved mv,
            Difference add,
            List<Difference> dependencies,
            IItemUnderFolderChecker underFolderChecker)
        {
            // A move directly inside the undone add is always kept, even if it also lies under
            // another move.
            if (mv.SrcParentItemId.Equals(add.ItemId))
                return false;

            if (dependencies.Count <= 1)
                return false;

            foreach (DiffMoved parentMove in dependencies)
            {
                if (parentMove == mv)
                    continue;

                if (!parentMove.IsDirectory)
                    continue;

                if (IsMoveSrcUnderFolder(mv, parentMove.ItemId, underFolderChecker))
                    return true;
            }

            return false;
        }

        static void QueueCandidates(IList ops, Queue<Difference> candidates)
        {
            foreach (Difference op in ops)
            {
                candidates.Enqueue(op);
            }
        }

        static void QueueCandidatesToUndo(IList opsToUndo, Queue<Difference> candidates)
        {
            foreach (Difference op in opsToUndo)
            {
                // Undoing a delete recreates the item, so it is queued as an add whose parent may
                // be missing.
                if (op.Status == Difference.DiffNodeStatus.Deleted)
                {
                    candidates.Enqueue(ConvertDeleteToUndoIntoApplyForm(op));
                    continue;
                }

                if (op.Status != Difference.DiffNodeStatus.Moved)
                    continue;

                candidates.Enqueue(ConvertMoveToUndoInToApplyForm(op as DiffMoved));
            }
        }

        static Difference ConvertDeleteToUndoIntoApplyForm(Difference delete)
        {
            // NOTE
            // this is the way to transform a Delete to Undo (deleting to do the opposite)
            // into an apply (we need to create a new folder)

            return new DiffChanged(
                delete.RevInfo,
                delete.ItemFSProtection,
                delete.Path,
                delete.ParentItemId,
                Difference.DiffNodeStatus.Added);
        }

        static DiffMoved ConvertMoveToUndoInToApplyForm(DiffMoved moveToUndo)
        {
            // Swaps source and destination revision info, paths and parent ids, so the result
            // describes moving the item back.
            return new DiffMoved(
                moveToUndo.DstRevInfo,
                moveToUndo.SrcRevInfo,
                moveToUndo.ItemFSProtection,
                moveToUndo.DstPath,
                moveToUndo.DstParentItemId,
                moveToUndo.SrcPath,
                moveToUndo.SrcParentItemId);
        }
    }
}
