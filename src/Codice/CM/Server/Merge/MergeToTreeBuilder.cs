/*
 * Builds the merged result tree by taking the destination tree and replaying onto it the merge
 * operations and the solved conflicts. The solved conflicts are first sorted into directory, file
 * and xlink groups. They are then applied in a fixed order: directory conflicts, plain changes,
 * file conflicts, and xlink conflicts last. Every apply or undo step mutates the same changed tree
 * and keeps several helpers in sync with it. These are a node finder used to resolve paths, a set
 * of simple-copied items, a record of applied deletes, and a set of items that were renamed to
 * dodge a name collision. A final pass restores those collision-renamed items to their clean names
 * wherever the name has become free.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Merge.ApplyMergeOperations;
using static Codice.CM.Common.Merge.ConflictPath;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public static class MergeToTreeBuilder
    {
        /// <summary>
        /// Returns the destination tree as a changed tree with all merge results applied. The order
        /// of the calls below matters, because each step resolves paths against the tree as earlier
        /// steps left it. Xlink conflicts in particular run after everything else. A null
        /// solvedConflicts is treated as an empty list.
        /// </summary>
        public static TreeChangedNode BuildChangedTree(
            TreeNode ancestorTree,
            TreeNode dstTree,
            MergeTreeResult merges,
            IList solvedConflicts)
        {
            // Every later operation mutates this node. The destination tree is only read again to
            // back the deleted-items restorer.
            TreeChangedNode result = ChangedTreeOperations.BuildChangedNode(dstTree);
            // The finder indexes item ids to places in the result tree. Each add, remove and move
            // below updates it, so later path lookups see the current layout rather than the
            // original destination.
            TreeNodeFinder finder = new TreeNodeFinder(result);

            MergePathResolver pathResolver =
                new MergePathResolver(finder);

            // Applied deletes are recorded here. Undoing a later directory delete can then rebuild
            // the subtree from the destination instead of from the ancestor.
            DeletedTreeRestorer deletedRestorer =
                new DeletedTreeRestorer(dstTree);

            // Deleted directories not known to the restorer above are rebuilt from the ancestor
            // tree. Its item index is only built on the first such lookup.
            TreeRestorer treeRestorer = new TreeRestorer(ancestorTree);
            SimpleCopiedItems simpleCopied = new SimpleCopiedItems();

            // Answers "is this path taken" by walking the live result tree. Nodes added or moved
            // earlier in this merge therefore count as occupying their paths.
            ICheckPathInUse checkPathInUse =
                new CheckPathInUse(result);

            // Collects item ids that were placed under a substitute name because their target path
            // was taken. These are revisited at the end to restore clean names where possible.
            HashSet<object> itemIdsWithPathInUseProtection =
                new HashSet<object>();

            // Can happen if one side creates writable xlink and other side copies it.
            FilterWritableXlinksFromAddsToApply(merges.AddsToApply);

            // Conflicts of an unknown type throw NotSupportedException here, before the tree is
            // touched.
            ClassifiedSolvedConflicts classifiedSolvedConflicts =
                ClassifySolvedConflicts(solvedConflicts);

            // Ordinary directory conflicts run first. The item ids of promoted shelve-copied files
            // are computed next, so that ApplyChanges skips those adds and modifications and
            // leaves them to ApplyFileConflicts.
            ApplyDirectoryConflicts(
                result, merges, classifiedSolvedConflicts.DirectoryConflicts,
                itemIdsWithPathInUseProtection,
                pathResolver, finder, simpleCopied, deletedRestorer, treeRestorer,
                checkPathInUse);

            // Regular merge operations run next. They come in dependency order, followed by
            // filesystem protection changes and files modified only on the source.
            ApplyChanges(
                result, merges, itemIdsWithPathInUseProtection,
                GetShelveCopiedPromotedToFileConflictItemIds(classifiedSolvedConflicts.FileConflicts),
                pathResolver, finder, simpleCopied, deletedRestorer, checkPathInUse);

            // File conflicts run after the plain changes, so the paths of the files they target
            // already reflect applied moves and adds.
            ApplyFileConflicts(
                result, classifiedSolvedConflicts.FileConflicts,
                pathResolver, finder, simpleCopied);

            // Xlinks are applied at the end because it might depend on previously applied operations
            ApplyDirectoryConflicts(
                result, merges, classifiedSolvedConflicts.XlinkConflicts,
                itemIdsWithPathInUseProtection,
                pathResolver, finder, simpleCopied, deletedRestorer, treeRestorer,
                checkPathInUse);

            // This must come after every operation, since only then is it known which clean names
            // ended up free.
            CleanUnneededPathInUseProtections(
                result, itemIdsWithPathInUseProtection, finder, checkPathInUse);

            // Post-processes the assembled changed tree with CutNodesFromTree as the last step
            // before it is returned.
            ChangedTreeOperations.CutNodesFromTree(result);

            return result; // reconstructed tree
        }

        static void FilterWritableXlinksFromAddsToApply(DifferenceArray addsToApply)
        {
            // Iterating from the end lets RemoveAt run without skipping entries. With three items,
            // removing index 2 leaves indices 0 and 1 unchanged for the next checks.
            for (int i = addsToApply.Count - 1; i >= 0; i--)
            {
                if (!XlinkChecker.IsWritableXlinkCopied(
                        (Difference)addsToApply[i]))
                    continue;

                addsToApply.RemoveAt(i);
            }
        }

        static void ApplyDirectoryConflicts(
            TreeChangedNode tree,
            MergeTreeResult merges,
            List<DirectoryConflict> solvedConflicts,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            ICheckPathInUse checkPathInUse)
        {
            // An empty batch returns before any dependency arrays are fetched.
            if (solvedConflicts.Count == 0)
                return;

            // The add and move dependency arrays are obtained once per batch and passed to every
            // conflict in it. The shared-dependency dictionary is likewise new for each call, so
            // the directory batch and the xlink batch never see each other's entries.
            DifferenceArray orderedAddsToApply = merges.AddDependencies.Clone();

            DifferenceArray orderMovesToApply = merges.MoveDependencies.Clone();

            Dictionary<object, Difference> sharedAddDependencies =
                new Dictionary<object, Difference>(); 

            foreach (DirectoryConflict conflict in solvedConflicts)
            {
                // A conflict resolved in favour of the destination needs no work, since the result
                // tree starts as the destination.
                if (conflict.HasDestinationResolution())
                    continue;

                ApplyDirectoryConflict(
                    tree,
                    conflict,
                    orderedAddsToApply,
                    orderMovesToApply,
                    itemIdsWithPathInUseProtection,
                    pathResolver,
                    finder,
                    simpleCopied,
                    deletedRestorer,
                    treeRestorer,
                    sharedAddDependencies,
                    checkPathInUse);
            }
        }

        /// <summary>
        /// Applies one solved directory conflict. The conflict is first turned into lists of
        /// operations to apply and to undo, and the merge operations they depend on are collected.
        /// Then the dependencies run first, then the undos, then the applies. Dependencies come
        /// first so the items the conflict's operations refer to are in place. Undos precede
        /// applies so restored or reverted items are settled before new changes land.
        /// </summary>
        static void ApplyDirectoryConflict(
            TreeChangedNode tree,
            DirectoryConflict conflict,
            DifferenceArray addDependencies,
            DifferenceArray moveDependencies,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            Dictionary<object, Difference> sharedAddDependencies,
            ICheckPathInUse checkPathInUse)
        {
            List<Difference> operationsToApply = new List<Difference>();
            List<Difference> operationsToUndo = new List<Difference>();

            MergeToDirectoryConflictOperations.CalculateDirectoryConflictOperations(
                conflict, deletedRestorer, operationsToApply, operationsToUndo);

            // A resolution that yields no operations leaves the tree unchanged and skips the
            // dependency search.
            if (operationsToApply.Count == 0 && operationsToUndo.Count == 0)
                return;

            List<Difference> dependenciesToApply = GetDirectoryConflictDependencies(
                tree, addDependencies, moveDependencies, finder, sharedAddDependencies,
                operationsToApply, operationsToUndo);

            // Drops undo operations that fall under a delete this conflict is about to apply.
            // There is no point restoring or moving things inside a subtree that is then removed.
            operationsToUndo =
                DirectoryConflictOperationsFilter.FilterOpsUnderDeleteToApply(
                    operationsToApply, operationsToUndo, finder, null);

            // The same under-delete filtering is applied to dependencies, but only when there are
            // any.
            if (dependenciesToApply.Count > 0)
            {
                dependenciesToApply =
                    DirectoryConflictOperationsFilter.FilterOpsUnderDeleteToApply(
                        operationsToApply, dependenciesToApply, finder, null);
            }

            foreach (Difference dependency in dependenciesToApply)
            {
                ApplyOperation(tree, dependency, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, checkPathInUse);
            }

            foreach (Difference operation in operationsToUndo)
            {
                UndoOperation(tree, operation, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, treeRestorer, checkPathInUse);
            }

            foreach (Difference operation in operationsToApply)
            {
                ApplyOperation(tree, operation, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, checkPathInUse);
            }
        }

        /// <summary>
        /// Finds the pending added and moved merge operations the conflict's operations rely on. It
        /// returns them ordered by TreeDependenciesChecker against the current tree, with
        /// path-in-use protection enabled. It returns an empty list when there are none.
        /// </summary>
        static List<Difference> GetDirectoryConflictDependencies(
            TreeChangedNode tree,
            DifferenceArray addDependencies,
            DifferenceArray moveDependencies,
            TreeNodeFinder finder,
            Dictionary<object, Difference> sharedAddDependencies,
            List<Difference> opsToApply,
            List<Difference> opsToUndo)
        {
            DirectoryConflicDependencies conflictDependencies =
                DirectoryConflictDependenciesFinder.GetConflictDependencies(
                    opsToApply, opsToUndo,
                    addDependencies, moveDependencies,
                    sharedAddDependencies,
                    finder,
                    finder);

            if (conflictDependencies.Added.Count == 0 &&
                conflictDependencies.Moved.Count == 0)
                return new List<Difference>();

            TreeDependenciesChecker checker = new TreeDependenciesChecker(tree);
            checker.EnablePathInUseProtection();

            List<Difference> orderedDependencies = new List<Difference>();

            // Only adds and moves are sorted here; the empty middle array means no delete
            // operations take part.
            DifferenceArray orderedOperations = checker.GetSortedOperations(
                new DifferenceArray(conflictDependencies.Added),
                new DifferenceArray(),
                new DifferenceArray(conflictDependencies.Moved));

            // Copies the sorted result into a List so the caller can pass it to the under-delete
            // filter.
            foreach (Difference operation in orderedOperations.Data)
            {
                orderedDependencies.Add(operation);
            }

            return orderedDependencies;
        }

        /// <summary>
        /// Applies the regular, non-conflicting merge operations in the order GetOperationsToApply
        /// produces. Shelve-added or shelve-copied entries that are not promoted make it throw
        /// before anything is applied.
        /// </summary>
        static void ApplyChanges(
            TreeChangedNode tree,
            MergeTreeResult merges,
            HashSet<object> itemIdsWithPathInUseProtection,
            HashSet<long> promotedShelveCopiedItemIds,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            ICheckPathInUse checkPathInUse)
        {
            DifferenceArray operationsToApply = GetOperationsToApply(
                tree, merges, promotedShelveCopiedItemIds);

            // A null or empty operation list leaves the tree as is.
            if (operationsToApply == null || operationsToApply.Count == 0)
                return;

            foreach (Difference operation in operationsToApply)
            {
                ApplyOperation(tree, operation, itemIdsWithPathInUseProtection,
                    pathResolver, finder, simpleCopied, deletedRestorer, checkPathInUse);
            }
        }

        /// <summary>
        /// Writes the chosen result revision of each solved file conflict into the tree. An
        /// ordinary file has its destination node modified in place. A promoted shelve-copied file
        /// is either replaced at the source path or, if the source was deleted, added at the source
        /// path. In both of those cases the node is marked as checked out.
        /// </summary>
        static void ApplyFileConflicts(
            TreeChangedNode tree,
            List<IntermediateFileConflict> solvedConflicts,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied)
        {
            foreach (IntermediateFileConflict conflict in solvedConflicts)
            {
                // When the result revision is the destination's, the destination content is kept,
                // and the tree already holds it.
                if (conflict.ResultRevision.Id == conflict.Dst.RevInfo.Id)
                    continue;

                if (!ShelveCopiedChecker.IsPromotedShelveCopiedFile(conflict))
                {
                    // The node at the destination path takes the result revision's id, size and
                    // hash, with the destination item's filesystem protection.
                    ChangedTreeOperations.ModifyNode(
                        pathResolver.GetDifferencePath(conflict.Dst),
                        conflict.Dst.ItemFSProtection,
                        conflict.ResultRevision.Id,
                        conflict.ResultRevision.Size,
                        conflict.ResultRevision.Hash,
                        tree);
                    continue;
                }

                // When the shelve copied file is promoted to a normal checkout we need to
                // reflect the required changes in the workspace tree

                // if the source file was found, it's replaced with the merged contents
                if (conflict.Src.Status != Difference.DiffNodeStatus.Deleted)
                {
                    TreeChangedNode addedNode = ChangedTreeOperations.ReplaceNode(
                        pathResolver.GetDifferencePath(conflict.Src),
                        conflict.ResultRevision,
                        null,
                        conflict.Src.ItemFSProtection,
                        tree);

                    // The replaced node is flagged as checked out and its check-in data is set
                    // from the result revision.
                    FillPromotedCheckoutInfo(addedNode, conflict.ResultRevision);
                    continue;
                }

                // if only the destination file is found, we are merging from a different
                // branch and the item is added to the workspace taking into account the
                // new/current hierarchy
                TreeChangedNode addedFromBranchNode = ChangedTreeOperations.AddNode(
                    pathResolver.GetDifferencePath(conflict.Src),
                    conflict.Src.RevInfo,
                    null,
                    conflict.Src.ItemFSProtection,
                    tree);

                // The result revision goes into the check-in data, while the node itself was added
                // with the source revision info.
                FillPromotedCheckoutInfo(addedFromBranchNode, conflict.ResultRevision);

                // The added item is registered like any other add, so later path lookups and moves
                // treat it as a simple copy.
                finder.AddItem(conflict.Src.ItemId, conflict.Src.ParentItemId);
                simpleCopied.AddSimpleCopied(conflict.Src.ItemId);
            }
        }

        /// <summary>
        /// Marks a node as checked out and stores the result revision's id, hash and size as its
        /// pending check-in data.
        /// </summary>
        static void FillPromotedCheckoutInfo(TreeChangedNode node, RevisionInfo resultRevision)
        {
            node.CheckedOut = true;
            node.CheckinData.NewId = resultRevision.Id;
            node.CheckinData.Hash = resultRevision.Hash;
            node.CheckinData.Size = resultRevision.Size;
        }

        /// <summary>
        /// Returns the merge operations ordered by TreeDependenciesChecker for the given tree.
        /// Shelve-added files are then removed, and filesystem protection changes and source-only
        /// file modifications are appended. A shelve-added or shelve-copied item whose id is not in
        /// promotedShelveCopiedItemIds makes the method throw.
        /// </summary>
        static DifferenceArray GetOperationsToApply(
            TreeNode tree,
            MergeTreeResult merges,
            HashSet<long> promotedShelveCopiedItemIds)
        {
            TreeDependenciesChecker checker = new TreeDependenciesChecker(tree);

            DifferenceArray result = checker.GetSortedOperations(merges);

            // Walks backwards so RemoveAt does not shift the entries still to be checked.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                Difference op = (Difference)result[i];

                if (!ShelveCopiedChecker.IsShelveAddedFile(op))
                    continue;

                // Only promoted shelve items can be handled here, because ApplyFileConflicts will
                // place them. Any other shelve-added file aborts the merge with the client-version
                // error.
                if (!promotedShelveCopiedItemIds.Contains(op.RevInfo.ItemId))
                    throw BuildNotValidClientVersionException();

                result.RemoveAt(i);
            }

            // These are appended after the sorted operations and are not part of the dependency
            // ordering.
            foreach (Difference fsChange in merges.FSProtectionsToApply)
            {
                result.Add(fsChange);
            }

            // Shelve-copied files are left out whether promoted or not. Promoted ones are handled
            // by ApplyFileConflicts, and the rest throw.
            foreach (FileConflict fileConflict in merges.FilesModifiedOnSource)
            {
                if (ShelveCopiedChecker.IsShelveCopiedFile(fileConflict))
                {
                    if (!promotedShelveCopiedItemIds.Contains(fileConflict.SrcDiff.RevInfo.ItemId))
                        throw BuildNotValidClientVersionException();

                    continue;
                }

                result.Add(fileConflict.SrcDiff);
            }

            return result;
        }

        /// <summary>
        /// The error raised when a shelve-added or shelve-copied item turns up that
        /// ApplyFileConflicts will not place as a promoted file conflict.
        /// </summary>
        static Exception BuildNotValidClientVersionException()
        {
            return new Exception(
                "Your client version cannot resolve this merge using the server-side" +
                " merge. Please, update your client version or use the client merge.");
        }

        /// <summary>
        /// Dispatches a single operation by its status. A null operation is ignored, and any status
        /// other than added, changed, deleted or moved throws NotImplementedException.
        /// </summary>
        static void ApplyOperation(
            TreeChangedNode tree,
            Difference op,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            ICheckPathInUse checkPathInUse)
        {
            if (op == null)
                return;

            switch (op.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    ApplyAdded(tree, op, itemIdsWithPathInUseProtection,
                        pathResolver, finder, simpleCopied, checkPathInUse);
                    return;
                case Difference.DiffNodeStatus.Changed:
                    ApplyChanged(tree, op, pathResolver);
                    return;
                case Difference.DiffNodeStatus.Deleted:
                    ApplyDeleted(
                        tree, op, pathResolver, finder, simpleCopied, deletedRestorer);
                    return;
                case Difference.DiffNodeStatus.Moved:
                    // A moved status is expected to come as a DiffMoved; the cast fails otherwise.
                    ApplyMoved(tree, (DiffMoved)op, itemIdsWithPathInUseProtection,
                        pathResolver, finder, simpleCopied, checkPathInUse);
                    return;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Adds the item at its resolved path. If that path is already occupied, the item goes to
        /// an unused variant of the path and its id is remembered for the final clean-up pass.
        /// Xlinks always keep their resolved path, even if it is taken.
        /// </summary>
        static void ApplyAdded(
            TreeChangedNode tree,
            Difference add,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            ICheckPathInUse checkPathInUse)
        {
            string addPath = pathResolver.GetDifferencePath(add);

            if (!XlinkChecker.IsXlinkDiff(add) &&
                checkPathInUse.IsPathInUse(addPath))
            {
                addPath = ConflictPath.GetNotUsedPath(addPath, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(add.ItemId);
            }

            ChangedTreeOperations.AddNode(
                addPath,
                add.RevInfo,
                XlinkChecker.GetXlinkFromDiff(add),
                add.ItemFSProtection,
                tree);

            // The finder and the simple-copied set must learn about the new item so later
            // operations can resolve paths under it and move it correctly.
            finder.AddItem(add.ItemId, add.ParentItemId);
            simpleCopied.AddSimpleCopied(add.ItemId);
        }

        /// <summary>
        /// Replaces the node at the change's path. When only the filesystem protection changed, a
        /// null revision is passed instead of the change's revision, along with the xlink and
        /// protection from the change.
        /// </summary>
        static void ApplyChanged(
            TreeChangedNode tree,
            Difference chg,
            MergePathResolver pathResolver)
        {
            ChangedTreeOperations.ReplaceNode(
                pathResolver.GetDifferencePath(chg),
                chg.OnlyChangedItemFsProtection ? null : chg.RevInfo,
                XlinkChecker.GetXlinkFromDiff(chg),
                chg.ItemFSProtection,
                tree);
        }

        /// <summary>
        /// Removes the item from the tree and from the finder and simple-copied set. It also
        /// records the delete, so that undoing a later directory delete can rebuild the subtree
        /// from the destination tree.
        /// </summary>
        static void ApplyDeleted(
            TreeChangedNode tree,
            Difference rm,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer)
        {
            string rmPath = pathResolver.GetDifferencePath(rm);

            // A deleted item shouldn't have been solved as DstDeleted if its src item
            // was already removed, but just to avoid any regressions
            if (rmPath == null)
                return;

            ChangedTreeOperations.RemoveNode(
                pathResolver.GetDifferencePath(rm),
                rm.ItemId,
                tree,
                simpleCopied);

            finder.RemoveItem(rm.ItemId, rm.IsDirectory);

            // Without this record, GetTreeToRestore would fall back to the ancestor tree for a
            // directory deleted earlier in this merge.
            deletedRestorer.AddAppliedDeletedItem(rm.ItemId);
            simpleCopied.RemoveSimpleCopied(rm.ItemId);
        }

        /// <summary>
        /// Moves the item from its source path to its resolved destination path. An occupied
        /// destination gets an unused variant and the item is remembered for clean-up. The
        /// simple-copied flag of the item is passed through to the move.
        /// </summary>
        static void ApplyMoved(
            TreeChangedNode tree,
            DiffMoved mv,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            ICheckPathInUse checkPathInUse)
        {
            string dstPath = pathResolver.GetMovedDstPath(mv);

            if (checkPathInUse.IsPathInUse(dstPath))
            {
                dstPath = ConflictPath.GetNotUsedPath(dstPath, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(mv.ItemId);
            }

            ChangedTreeOperations.MoveNode(
                pathResolver.GetMovedSrcPath(mv),
                dstPath,
                tree,
                simpleCopied.IsSimpleCopied(mv.ItemId));

            // The finder must see the new parent so later path resolution follows the moved item.
            finder.MoveItem(mv.ItemId, mv.SrcParentItemId, mv.DstParentItemId);
        }

        /// <summary>
        /// Reverses a single operation by its status. Unlike ApplyOperation, a null operation or an
        /// unrecognised status simply does nothing.
        /// </summary>
        static void UndoOperation(
            TreeChangedNode tree,
            Difference op,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            ICheckPathInUse checkPathInUse)
        {
            if (op == null)
                return;

            switch (op.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    UndoAdded(tree, op, pathResolver, finder, simpleCopied);
                    return;
                case Difference.DiffNodeStatus.Changed:
                    UndoChanged(tree, op, pathResolver, finder);
                    return;
                case Difference.DiffNodeStatus.Deleted:
                    UndoDeleted(tree, op, itemIdsWithPathInUseProtection,
                        pathResolver, finder, simpleCopied, deletedRestorer, treeRestorer,
                        checkPathInUse);
                    return;
                case Difference.DiffNodeStatus.Moved:
                    // A moved status is expected to come as a DiffMoved; the cast fails otherwise.
                    UndoMoved(tree, (DiffMoved)op, itemIdsWithPathInUseProtection,
                        pathResolver, finder, simpleCopied, checkPathInUse);
                    return;
            }
        }

        /// <summary>
        /// Reverts an add by removing the node at the path it has in the current tree. The item is
        /// also dropped from the finder and the simple-copied set.
        /// </summary>
        static void UndoAdded(
            TreeChangedNode tree,
            Difference added,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied)
        {
            ChangedTreeOperations.RemoveNode(
                pathResolver.GetDifferencePathToUndo(added),
                added.ItemId,
                tree,
                simpleCopied);

            finder.RemoveItem(added.ItemId, added.IsDirectory);
            simpleCopied.RemoveSimpleCopied(added.ItemId);
        }

        /// <summary>
        /// Only xlink changes are reverted: the node gets back its base xlink. It also gets the
        /// base filesystem protection if the protection changed, otherwise the current one. Any
        /// other kind of change is left as it is.
        /// </summary>
        static void UndoChanged(
            TreeChangedNode tree,
            Difference chg,
            MergePathResolver pathResolver,
            TreeNodeFinder finder)
        {
            DiffXlinkChanged xlinkChange = chg as DiffXlinkChanged;
            if (xlinkChange == null)
                return;

            ChangedTreeOperations.ReplaceNode(
                pathResolver.GetDifferencePathToUndo(chg),
                null,
                xlinkChange.BaseXlink,
                chg.IsItemFSProtectionChanged ?
                    chg.BaseItemFSProtection : chg.ItemFSProtection,
                tree);
        }

        /// <summary>
        /// Reverts a move by taking the item from its destination path back to its source path,
        /// with parents swapped in the finder. If the source path is now occupied, an unused
        /// variant is used and the item is queued for the clean-up pass.
        /// </summary>
        static void UndoMoved(
            TreeChangedNode tree,
            DiffMoved mv,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            ICheckPathInUse checkPathInUse)
        {
            string srcPath = pathResolver.GetMovedSrcPathToUndo(mv);

            if (checkPathInUse.IsPathInUse(srcPath))
            {
                srcPath = ConflictPath.GetNotUsedPath(srcPath, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(mv.ItemId);
            }

            ChangedTreeOperations.MoveNode(
                pathResolver.GetMovedDstPathToUndo(mv),
                srcPath,
                tree,
                simpleCopied.IsSimpleCopied(mv.ItemId));

            finder.MoveItem(mv.ItemId, mv.DstParentItemId, mv.SrcParentItemId);
        }

        /// <summary>
        /// Reverts a delete by recreating the deleted node and, breadth first, its descendants.
        /// Children the finder already holds are skipped. Each restored child's path is built from
        /// its parent's restored path, so a collision rename of the root carries down to the whole
        /// subtree.
        /// </summary>
        static void UndoDeleted(
            TreeChangedNode tree,
            Difference rm,
            HashSet<object> itemIdsWithPathInUseProtection,
            MergePathResolver pathResolver,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer,
            ICheckPathInUse checkPathInUse)
        {
            // Picks the source of the subtree: a synthetic node for xlinks and files, otherwise a
            // subtree recorded by the deleted-items restorer or taken from the ancestor tree.
            TreeNode treeToRestore = GetTreeToRestore(
                rm, deletedRestorer, treeRestorer);

            string pathToRestore = pathResolver.GetDifferencePathToUndo(rm);

            if (!XlinkChecker.IsXlinkDiff(rm) &&
                checkPathInUse.IsPathInUse(pathToRestore))
            {
                pathToRestore = ConflictPath.GetNotUsedPath(pathToRestore, checkPathInUse);
                itemIdsWithPathInUseProtection.Add(rm.ItemId);
            }

            RestoreNode(tree, pathToRestore, rm.ParentItemId, treeToRestore,
                finder, simpleCopied);

            // Files and xlinks end here, since the nodes built for them have no children.
            if (!treeToRestore.HasChildren)
                return;

            Queue<NodeWithPath> deletedSubtreeNodes = new Queue<NodeWithPath>();
            deletedSubtreeNodes.Enqueue(new NodeWithPath(pathToRestore, treeToRestore));

            while (deletedSubtreeNodes.Count > 0)
            {
                NodeWithPath deleteChildesInfo = deletedSubtreeNodes.Dequeue();
                foreach (TreeNode child in deleteChildesInfo.Node.Children)
                {
                    // An item already present, for example one added or moved there by an earlier
                    // operation, is not restored a second time.
                    if (finder.ContainsItem(child.ItemId))
                        continue;

                    // For a restored root at "/a/b" and a child named "c", the child goes to
                    // "/a/b/c".
                    string childPath = MergePathOperations.CombineCmPath(
                        deleteChildesInfo.Path, child.Name);

                    // Restore node children - deleted children can be added later
                    RestoreNode(tree, childPath, deleteChildesInfo.Node.ItemId,
                        child, finder, simpleCopied);

                    if (child.HasChildren)
                        deletedSubtreeNodes.Enqueue(new NodeWithPath(childPath, child)); 
                }
            }
        }

        /// <summary>
        /// Adds one restored node under the given parent and registers it in the finder and the
        /// simple-copied set. A negative revision id is rewritten first: the id becomes ParentId
        /// when that is positive, and the branch id is set to -1. For example, Id -5 with ParentId
        /// 42 becomes Id 42; with ParentId 0 it stays -5. A null revision is passed through
        /// unchanged.
        /// </summary>
        static void RestoreNode(
            TreeChangedNode tree,
            string path,
            object parentItemId,
            TreeNode nodeToRestore,
            TreeNodeFinder finder,
            SimpleCopiedItems simpleCopied)
        {
            RevisionInfo revInfoToRestore = nodeToRestore.RevInfo;

            if (revInfoToRestore != null &&
                revInfoToRestore.Id < 0)
            {
                // These edits are made on the value returned by CloneRevision, not on
                // nodeToRestore.RevInfo.
                revInfoToRestore = RevisionInfoCloner.CloneRevision(
                    revInfoToRestore);

                // The node may contain virtual information from a previous undo
                // operation or because it's a previously shelved node restored to
                // an undo condition, restore the original information to limit
                // the undoing risk
                if (revInfoToRestore.ParentId > 0)
                    revInfoToRestore.Id = revInfoToRestore.ParentId;

                revInfoToRestore.BranchId = -1;
            }

            ChangedTreeOperations.AddNode(
                path,
                revInfoToRestore,
                XlinkTreeNode.GetXlink(nodeToRestore),
                nodeToRestore.ItemFSProtection,
                tree);

            finder.AddItem(nodeToRestore.ItemId, parentItemId);
            simpleCopied.AddSimpleCopied(nodeToRestore.ItemId);
        }

        /// <summary>
        /// Returns the subtree to rebuild for an undone delete. An xlink gets a node carrying only
        /// its name, protection and xlink. A non-directory gets a single node from the diff's
        /// revision. A directory comes from the deleted-items restorer if it was deleted earlier in
        /// this merge, otherwise from the ancestor tree by item id.
        /// </summary>
        static TreeNode GetTreeToRestore(
            Difference rm,
            DeletedTreeRestorer deletedRestorer,
            TreeRestorer treeRestorer)
        { 
            string name = MergePathOperations.GetName(rm.Path);

            DiffXlinkChanged xlinkChange = rm as DiffXlinkChanged;

            if (xlinkChange != null)
                return new XlinkTreeNode(
                    new TreeNode(name, null, rm.ItemFSProtection),
                    xlinkChange.Xlink);

            if (rm.RevInfo.Type != EnumRevisionType.enDirectory)
                return new TreeNode(name, rm.RevInfo, rm.ItemFSProtection);

            // The deleted tree revinfo's are not valid, the full deleted tree
            // is in the ancestor if not restored in the destination
            if (deletedRestorer.IsPreviouslyDeletedItem(rm.ItemId))
                return deletedRestorer.GetPreviouslyDeleteTree(rm.ItemId);

            return treeRestorer.GetItemTree(rm.RevInfo.Id, rm.RevInfo.ItemId);
        }

        /// <summary>
        /// Looks up subtrees of the ancestor tree by item id, building the index on the first
        /// request and reusing it afterwards.
        /// </summary>
        class TreeRestorer
        {
            readonly TreeNode mAncestorTree;

            /// <summary>
            /// Stays null until the first GetItemTree call, so merges that never restore a
            /// directory from the ancestor skip the walk.
            /// </summary>
            Dictionary<long, TreeNode> mIndexByItem;

            internal TreeRestorer(TreeNode ancestorTree)
            {
                mAncestorTree = ancestorTree;
            }

            internal TreeNode GetItemTree(long revId, long itemId)
            {
                if (mIndexByItem == null)
                    mIndexByItem = BuildAncestorTreeIndex(mAncestorTree);

                TreeNode result;
                if (mIndexByItem.TryGetValue(itemId, out result))
                    return result;

                // A negative revision id leads to a different error key than a plain missing item;
                // both carry the item id.
                if (revId < 0)
                    throw new CmException(
                              "ITEM_NOT_FOUND_ON_VIRTUAL_ANCESTOR", itemId);

                throw new CmException("ITEM_NOT_FOUND", itemId);
            }

            /// <summary>
            /// Indexes every node that has revision info by its item id, breadth first. Nodes
            /// without revision info are skipped. If an item id repeats, the node reached last
            /// overwrites the earlier one.
            /// </summary>
            static Dictionary<long, TreeNode> BuildAncestorTreeIndex(
                TreeNode ancestorTree)
            {
                Queue<TreeNode> pendingNodes = new Queue<TreeNode>();
                pendingNodes.Enqueue(ancestorTree);

                Dictionary<long, TreeNode> result =
                    new Dictionary<long, TreeNode>();

                while (pendingNodes.Count > 0)
                {
                    TreeNode node = pendingNodes.Dequeue();
                    if (node.RevInfo != null)
                        result[node.RevInfo.ItemId] = node;

                    if (!node.HasChildren)
                        continue;

                    foreach (TreeNode child in node.Children)
                    {
                        pendingNodes.Enqueue(child);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Pairs a node from the source subtree with the path it is given in the result tree. This
        /// path can differ from the node's original one once a collision rename is applied.
        /// </summary>
        struct NodeWithPath
        {
            internal readonly string Path;
            internal readonly TreeNode Node;

            internal NodeWithPath(string path, TreeNode node)
            {
                Path = path;
                Node = node;
            }
        }

        /// <summary>
        /// Sorts solved conflicts into file, xlink and directory groups; a null list gives three
        /// empty groups. IXlinkConflict is tested before DirectoryConflict, so an xlink conflict
        /// lands only in the xlink group. It is cast to DirectoryConflict, so it must also be one.
        /// Any other type throws NotSupportedException.
        /// </summary>
        static ClassifiedSolvedConflicts ClassifySolvedConflicts(IList solvedConflicts)
        {
            ClassifiedSolvedConflicts result =
                new ClassifiedSolvedConflicts();

            if (solvedConflicts == null)
                return result;

            foreach (MergeConflict solvedConflict in solvedConflicts)
            {
                if (solvedConflict is IntermediateFileConflict)
                {
                    result.FileConflicts.Add((IntermediateFileConflict)solvedConflict);
                } else if (solvedConflict is IXlinkConflict)
                {
                    result.XlinkConflicts.Add((DirectoryConflict)solvedConflict);
                } else if (solvedConflict is DirectoryConflict)
                {
                    result.DirectoryConflicts.Add((DirectoryConflict)solvedConflict);
                } else
                {
                    throw new NotSupportedException(
                        "Not supported conflict type " +
                        solvedConflict.GetType().Name);
                }
            }
            return result;
        }

        /// <summary>
        /// Holds the three groups of solved conflicts, each kept in its original list order.
        /// </summary>
        class ClassifiedSolvedConflicts
        {
            internal List<IntermediateFileConflict> FileConflicts =
                new List<IntermediateFileConflict>();

            internal List<DirectoryConflict> DirectoryConflicts =
                new List<DirectoryConflict>();

            internal List<DirectoryConflict> XlinkConflicts =
                new List<DirectoryConflict>();
        }

        /// <summary>
        /// For each item placed under a substitute name, tries to give it a better name now that
        /// all operations are done. Items with no path in the finder, names that are already clean,
        /// or no node at the path are skipped. If the clean name is free it is used. Otherwise the
        /// item takes the unused name computed for the clean path, but only when
        /// ConflictPath.IsSmallerPathInUse prefers it over the current name.
        /// </summary>
        static void CleanUnneededPathInUseProtections(
            TreeChangedNode tree,
            HashSet<object> itemIdsWithPathInUseProtection,
            TreeNodeFinder finder,
            ICheckPathInUse checkPathInUse)
        {
            foreach (object itemId in itemIdsWithPathInUseProtection)
            {
                string itemPath = finder.GetItemPath(itemId);
                // The item may have been removed by a later operation, leaving no path to fix.
                if (string.IsNullOrEmpty(itemPath))
                    continue;

                string itemName = MergePathOperations.GetName(itemPath);

                string cleanName = ConflictPath.GetCleanName(itemName);

                if (itemName == cleanName)
                    continue;

                TreeChangedNode itemNode = TreeWalker.GetNodeForPath(
                    itemPath, tree) as TreeChangedNode;

                if (itemNode == null)
                    continue;

                string cleanPath = MergePathOperations.CombineCmPath(
                    MergePathOperations.GetParent(itemPath), cleanName);

                if (!checkPathInUse.IsPathInUse(cleanPath))
                {
                    itemNode.Name = cleanName;
                    continue;
                }

                // The unused path is computed against the final tree, so it accounts for every
                // name taken by now.
                string pathInUse = TreeConflictPath.GetNotUsedPath(cleanPath, tree);
                string nameInUse = MergePathOperations.GetName(pathInUse);

                if (ConflictPath.IsSmallerPathInUse(itemName, nameInUse))
                {
                    itemNode.Name = nameInUse;
                }
            }
        }

        /// <summary>
        /// Collects the source item ids of file conflicts that promote a shelve-copied file.
        /// GetOperationsToApply uses them to tell the shelve items ApplyFileConflicts will place
        /// from the ones that must abort the merge.
        /// </summary>
        static HashSet<long> GetShelveCopiedPromotedToFileConflictItemIds(
            List<IntermediateFileConflict> fileConflicts)
        {
            HashSet<long> result = new HashSet<long>();
            foreach (IntermediateFileConflict conflict in fileConflicts)
            {
                if (!ShelveCopiedChecker.IsPromotedShelveCopiedFile(conflict))
                    continue;

                result.Add(conflict.SrcDiff.RevInfo.ItemId);
            }
            return result;
        }

        /// <summary>
        /// Treats a path as in use exactly when a node exists there in the given changed tree,
        /// using "/" as the separator. Since it reads the live tree, each answer reflects every
        /// operation applied so far.
        /// </summary>
        class CheckPathInUse : ICheckPathInUse
        {
            readonly TreeChangedNode mTree;

            internal CheckPathInUse(TreeChangedNode tree)
            {
                mTree = tree;
            }

            bool ICheckPathInUse.IsPathInUse(string path)
            {
                return TreeWalker.GetNodeForPath(path, mTree) != null;
            }

            string ICheckPathInUse.GetPathSeparator() { return "/"; }
        }
    }
}
