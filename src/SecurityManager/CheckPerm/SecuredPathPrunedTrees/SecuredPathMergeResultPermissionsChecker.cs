/*
 * Rejects a merge when any change or conflict in its result touches something the current user
 * cannot read: on the source or destination branch by path, or in the destination tree by item id.
 * The first overload returns early for administrators and when both branches have every path
 * visible, rejects imports otherwise, then collects the ids of destination items pruned for this
 * user and runs the second overload. That overload walks each list of the MergeTreeResult. Each
 * check logs a warning naming the hidden element and throws CmException
 * "SECURITY_CANT_MERGE_CHANGE" on the first one found, so success means simply returning.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

using static SecurityManager.CheckPerm.CheckPermission;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public static class SecuredPathMergeResultPermissionsChecker
    {
        public static void CheckMergeResultPermissions(
            RepId repId,
            long srcBrId,
            long dstBrId,
            SEID srcOwner,
            SEID dstOwner,
            MergeTreeResult merges,
            TreeNode dstTree,
            SEID currentUser,
            IPermissionSeidRetriever seidRetriever,
            IAclRetriever aclRetriever,
            ISecuredPathRetriever secPathRetriever,
            PermissionCalculator permissionCalculator)
        {
            // Administrators skip both checkers and the tree pruning.
            if (seidRetriever.IsAdministrator(currentUser))
                return;

            // Source and destination branches can have different owners and secured paths, so each
            // side gets its own checker.
            PathVisibilityChecker srcPathVisibilityChecker = PathVisibilityChecker.BuildVisibilityChecker(
                repId,
                srcBrId,
                currentUser,
                srcOwner,
                seidRetriever,
                aclRetriever,
                secPathRetriever,
                permissionCalculator);

            PathVisibilityChecker dstVisibilityChecker = PathVisibilityChecker.BuildVisibilityChecker(
                repId,
                dstBrId,
                currentUser,
                dstOwner,
                seidRetriever,
                aclRetriever,
                secPathRetriever,
                permissionCalculator);

            // Checking starts as soon as either side hides something, and then both sides are
            // checked below, not only the one with hidden paths.
            if (srcPathVisibilityChecker.AreAllPathsVisible() && dstVisibilityChecker.AreAllPathsVisible())
                return;

            if (CmCallContext.Current.IsImportCtx())
                throw new System.Exception(
                    "You don't have permissions to view parts of the repository, so you can't perform an import operation");

            // Ids of destination tree items pruned for this user, built from the destination tree
            // and checker; only the keys are used, through ContainsKey. Every check below tests
            // item ids against this set in addition to testing paths.
            Dictionary<object, object> dstPrunedItemsIds =
                SecuredPathTreePruner.GetPrunedItemsIdsCache(
                    dstTree,
                    dstVisibilityChecker);

            CheckMergeResultPermissions(
                merges,
                srcPathVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);
        }

        /// <summary>
        /// The call order only decides which hidden element is reported first, since every check
        /// throws on its first failure and none changes shared state. For conflict lists, SrcDiff
        /// is tested with the source checker and DstDiff with the destination checker. Apply lists
        /// use only the source checker, except the dependency lists at the end.
        /// </summary>
        public static void CheckMergeResultPermissions(
            MergeTreeResult merges,
            IPathVisibilityChecker srcVisibilityChecker,
            IPathVisibilityChecker dstVisibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            CheckDirectoryConflictPermissions(
                merges.AddMoveConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            // Paths of adds, deletes, filesystem protections and moves to apply are tested with
            // the source checker only, while their item ids still go against the destination
            // pruned set.
            CheckOperationsToApplyPermissions(
                merges.AddsToApply,
                srcVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.ChangeDeleteConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.CyleMoveConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.DeleteChangeConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.DeleteMoveConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.DeleteMoveSourceConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(
                merges.DeletesToApply,
                srcVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.DivergentMoveConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.EvilTwins,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            // Entries without a DstDiff have only their source diff checked, and are logged with
            // the modified-on-source message.
            CheckFileConflictPermissions(
                merges.FileConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckFileConflictPermissions(
                merges.FilesModifiedOnSource,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(
                merges.FSProtectionsToApply,
                srcVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.LoadedTwiceConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.MoveAddConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.MoveDeleteConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.MovedEvilTwins,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.MoveSourceDeleteConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(
                merges.MovesToApply,
                srcVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.ReadonlyXlinkConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckDirectoryConflictPermissions(
                merges.WritableXlinkConflicts,
                srcVisibilityChecker,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            // Dependencies are checked against both the source and the destination checkers, while
            // the other apply lists use the source checker.
            CheckOperationsToApplyPermissions(
                merges.AddDependencies,
                srcVisibilityChecker,
                dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(
                merges.AddDependencies,
                dstVisibilityChecker,
                dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(
                merges.MoveDependencies,
                srcVisibilityChecker,
                dstPrunedItemsIds);

            CheckOperationsToApplyPermissions(
                merges.MoveDependencies,
                dstVisibilityChecker,
                dstPrunedItemsIds);
        }

        /// <summary>
        /// For each difference, in this order: its path against the given checker, then its own
        /// item id, its parent item id, and for moves also its source parent item id, against the
        /// destination pruned set. The first hit logs and throws, so later differences are not
        /// examined. Example: a move out of a visible folder into a folder whose id is pruned fails
        /// on the ParentItemId check, because the log shows ParentItemId as the destination parent.
        /// </summary>
        static void CheckOperationsToApplyPermissions(
            DifferenceArray opsToApply,
            IPathVisibilityChecker visibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            foreach (Difference difference in opsToApply)
            {
                // The checker passed in decides which branch's secured paths apply; the dependency
                // lists come through here once per checker.
                if (!visibilityChecker.IsPathVisible(difference.Path))
                {
                    LogNotVisibleChange(
                        difference,
                        difference.Path);
                    // The exception carries only a message key; the element that is not visible
                    // appears only in the log line written just before.
                    throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                }

                if (dstPrunedItemsIds.ContainsKey(difference.ItemId))
                {
                    LogNotVisibleChange(
                        difference,
                        difference.ItemId);
                    throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                }

                if (dstPrunedItemsIds.ContainsKey(difference.ParentItemId))
                {
                    LogNotVisibleChange(
                        difference,
                        difference.ParentItemId);
                    throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                }

                // Only a move has a second parent to check; other statuses stop here.
                if (difference.Status != Difference.DiffNodeStatus.Moved)
                    continue;

                // Precondition: a difference with Moved status must be a DiffMoved, or this cast
                // throws InvalidCastException.
                DiffMoved diffMoved = (DiffMoved)difference;

                if (dstPrunedItemsIds.ContainsKey(diffMoved.SrcParentItemId))
                {
                    LogNotVisibleChange(
                        difference,
                        diffMoved.SrcParentItemId);
                    throw new CmException("SECURITY_CANT_MERGE_CHANGE");
                }
            }
        }

        /// <summary>
        /// For each conflict, SrcDiff is tested with the source checker and DstDiff with the
        /// destination checker, and then both diffs are tested by item and parent id against the
        /// destination pruned set.
        /// </summary>
        static void CheckFileConflictPermissions(
            MergeConflictArray fileConflicts,
            IPathVisibilityChecker srcVisibilityChecker,
            IPathVisibilityChecker dstVisibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            foreach (FileConflict fileConflict in fileConflicts)
            {
                CheckFileConflictDiffPath(
                    fileConflict,
                    fileConflict.SrcDiff,
                    srcVisibilityChecker);

                CheckFileConflictDiffPath(
                    fileConflict,
                    fileConflict.DstDiff,
                    dstVisibilityChecker);

                CheckFileConflictDiffItemIds(
                    fileConflict,
                    fileConflict.SrcDiff,
                    dstPrunedItemsIds);

                CheckFileConflictDiffItemIds(
                    fileConflict,
                    fileConflict.DstDiff,
                    dstPrunedItemsIds);
            }
        }

        /// <summary>
        /// Same path-then-id sequence as for file conflicts. The id check for directory conflicts
        /// also covers the source parent of moved diffs.
        /// </summary>
        static void CheckDirectoryConflictPermissions(
            MergeConflictArray directoryConflicts,
            IPathVisibilityChecker srcVisibilityChecker,
            IPathVisibilityChecker dstVisibilityChecker,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            foreach (DirectoryConflict conflict in directoryConflicts)
            {
                CheckDirectoryConflictDiffPath(
                    conflict,
                    conflict.SrcDiff,
                    srcVisibilityChecker);

                CheckDirectoryConflictDiffPath(
                    conflict,
                    conflict.DstDiff,
                    dstVisibilityChecker);

                CheckDirectoryConflictDiffItemIds(
                    conflict,
                    conflict.SrcDiff,
                    dstPrunedItemsIds);

                CheckDirectoryConflictDiffItemIds(
                    conflict,
                    conflict.DstDiff,
                    dstPrunedItemsIds);
            }
        }

        /// <summary>
        /// A null diff is skipped, so a conflict with one side missing is judged on the other side
        /// alone.
        /// </summary>
        static void CheckFileConflictDiffPath(
            FileConflict conflict,
            Difference diff,
            IPathVisibilityChecker visibilityChecker)
        {
            if (diff == null)
                return;

            if (visibilityChecker.IsPathVisible(diff.Path))
                return;

            LogNotVisibleFileConflict(conflict, diff.Path);

            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        /// <summary>
        /// A pruned item id is reported before a pruned parent id.
        /// </summary>
        static void CheckFileConflictDiffItemIds(
            FileConflict conflict,
            Difference diff,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            if (diff == null)
                return;

            if (dstPrunedItemsIds.ContainsKey(diff.ItemId))
            {
                LogNotVisibleFileConflict(conflict, diff.ItemId);
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            // Unlike the directory variant, moved file diffs are not checked by their source
            // parent.
            if (!dstPrunedItemsIds.ContainsKey(diff.ParentItemId))
                return;

            LogNotVisibleFileConflict(conflict, diff.ParentItemId);
            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        /// <summary>
        /// Mirrors the file-conflict path check but logs with directory-conflict details.
        /// </summary>
        static void CheckDirectoryConflictDiffPath(
            DirectoryConflict conflict,
            Difference diff,
            IPathVisibilityChecker visibilityChecker)
        {
            if (diff == null)
                return;

            if (visibilityChecker.IsPathVisible(diff.Path))
                return;

            LogNotVisibleDirectoryConflict(conflict, diff.Path);

            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        static void CheckDirectoryConflictDiffItemIds(
            DirectoryConflict conflict,
            Difference diff,
            Dictionary<object, object> dstPrunedItemsIds)
        {
            if (diff == null)
                return;

            if (dstPrunedItemsIds.ContainsKey(diff.ItemId))
            {
                LogNotVisibleDirectoryConflict(conflict, diff.ItemId);
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            if (dstPrunedItemsIds.ContainsKey(diff.ParentItemId))
            {
                LogNotVisibleDirectoryConflict(conflict, diff.ParentItemId);
                throw new CmException("SECURITY_CANT_MERGE_CHANGE");
            }

            // Only moved diffs have a source parent to test.
            if (diff.Status != Difference.DiffNodeStatus.Moved)
                return;

            DiffMoved diffMoved = (DiffMoved)diff;

            if (!dstPrunedItemsIds.ContainsKey(diffMoved.SrcParentItemId))
                return;

            LogNotVisibleDirectoryConflict(conflict, diffMoved.SrcParentItemId);
            throw new CmException("SECURITY_CANT_MERGE_CHANGE");
        }

        /// <summary>
        /// Chooses the message by whether DstDiff exists. SrcDiff is read without a null check, so
        /// every conflict logged here needs a source diff.
        /// </summary>
        static void LogNotVisibleDirectoryConflict(DirectoryConflict conflict, object notVisibleItem)
        {
            if (conflict.DstDiff == null)
            {
                mLog.WarnFormat(@"Not visible {0} conflict. Src: {1} '{2}' (item:{3} - parent:{4}). Because '{5}' is not visible.",
                    conflict.GetUnlocalizedName(),
                    conflict.SrcDiff.Status,
                    conflict.SrcDiff.Path,
                    conflict.SrcDiff.ItemId,
                    conflict.SrcDiff.ParentItemId,
                    notVisibleItem);
                return;
            }

            mLog.WarnFormat(
                @"Not visible {0} conflict. Src: {1} '{2}' (item:{3} - parent:{4}). Dst: {5} '{6}' (item:{7} - parent:{8}). Because '{9}' is not visible.",
                conflict.GetUnlocalizedName(),
                conflict.SrcDiff.Status,
                conflict.SrcDiff.Path,
                conflict.SrcDiff.ItemId,
                conflict.SrcDiff.ParentItemId,
                conflict.DstDiff.Status,
                conflict.DstDiff.Path,
                conflict.DstDiff.ItemId,
                conflict.DstDiff.ParentItemId,
                notVisibleItem);
        }

        /// <summary>
        /// Moves are logged with both source and destination paths and parents; other changes are
        /// logged with path, item and parent.
        /// </summary>
        static void LogNotVisibleChange(Difference diff, object notVisibleItem)
        {
            if (diff is DiffMoved)
            {
                DiffMoved diffMoved = (DiffMoved)diff;

                mLog.WarnFormat(
                    @"Not visible {0} change '{1}' (parent:{2}) -> '{3}' (parent:{4}) (item:{5}). Because '{6}' is not visible.",
                    diff.Status,
                    diffMoved.SrcPath,
                    diffMoved.SrcParentItemId,
                    diff.Path,
                    diff.ParentItemId,
                    diff.ItemId,
                    notVisibleItem);
                return;
            }

            mLog.WarnFormat(@"Not visible {0} change '{1}' (item:{2} - parent:{3}). Because '{4}' is not visible.",
                diff.Status,
                diff.Path,
                diff.ItemId,
                diff.ParentItemId,
                notVisibleItem);
        }

        /// <summary>
        /// A missing DstDiff selects the modified-on-source wording; otherwise both sides' paths
        /// and parent items are logged under the source item id.
        /// </summary>
        static void LogNotVisibleFileConflict(FileConflict conflict, object notVisibleItem)
        {
            if (conflict.DstDiff == null)
            {
                mLog.WarnFormat(@"Not visible modified on source file '{0}' (item:{1} - parent:{2}). Because '{3}' is not visible.",
                    conflict.SrcDiff.Path,
                    conflict.SrcDiff.ItemId,
                    conflict.SrcDiff.ParentItemId,
                    notVisibleItem);
                return;
            }

            mLog.WarnFormat(@"Not visible file conflict for item {0}. Src: '{1}' (parentItem:{2}). Dst: '{3}' (parentItem:{4}). Because '{5}' is not visible.",
                conflict.SrcDiff.ItemId,
                conflict.SrcDiff.Path,
                conflict.SrcDiff.ParentItemId,
                conflict.DstDiff.Path,
                conflict.DstDiff.ParentItemId,
                notVisibleItem);
        }

        /// <summary>
        /// Shared "Security" logger; each warning is written before the throw, so the hidden
        /// element is recorded even though the exception names none.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("Security");
    }
}
