/*
 * Computes the conflicts of merging a source changeset into a destination changeset.
 * CalculateMerge loads the ancestor, source and destination trees in one provider call, indexed by
 * changeset id, and lets a subclass pick the ancestor tree. CalculateConflicts then applies the
 * workspace's local changes to the destination tree, reapplies previously solved conflicts to both
 * sides and runs MergeTree.FindMerge. AdjustResult post-processes that result: it reinserts the
 * solved conflicts, appends destination add and move dependencies, and drops conflicts explained
 * by path-in-conflict renames, queuing the source operation instead for destination-side ones. It
 * also merges and filters warnings and adds writable xlink conflicts. Every step reads the same
 * mMergeSource request; the order of the steps matters because each one works on the trees or
 * lists the previous step produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    public abstract class MergeResolver : IMergeTreeRevisionProvider
    {
        /// <summary>
        /// Supplies one tree per requested changeset id, in the same order as the ids; GetTrees
        /// relies on that positional match to index the trees by id.
        /// </summary>
        public interface ITreeProvider
        {
            TreeNode[] GetTrees(RepId repId, long[] csIds);
        }

        /// <summary>
        /// The merge request read by every step: repository, source and destination changeset ids,
        /// workspace changes, previously solved conflicts and merge options.
        /// </summary>
        protected Common.MergeSource mMergeSource;
        protected ITreeProvider mTreeProvider;
        protected ITreeRevisionProvider mTreeRevProvider;
        protected IIdGenerator mIdGenerator;

        /// <summary>
        /// Subclasses return the tree used as the common base; indexedTrees already holds an entry
        /// for each id in ancestorCsetIds plus the source and destination ids, so it can be read
        /// without another provider call.
        /// </summary>
        protected abstract TreeNode GetAncestorTree(
            long[] ancestorCsetIds,
            MergeResult mergeResult,
            Dictionary<long, TreeNode> indexedTrees);

        /// <summary>
        /// A null provider falls back to a default; the default tree provider queries the data
        /// layer for each changeset tree from the root "/".
        /// </summary>
        protected MergeResolver(
            Common.MergeSource mergeSource,
            ITreeProvider treeProvider,
            ITreeRevisionProvider treeRevProvider)
        {
            mMergeSource = mergeSource;
            mIdGenerator = new TreeIdsGenerator();

            mTreeProvider = treeProvider != null ? treeProvider :
                new MergeResolver.TreeProvider();
            mTreeRevProvider = treeRevProvider != null ? treeRevProvider :
                new TreeRevisionProvider();
        }

        /// <summary>
        /// Fills info.DstTree, info.AncestorTree and info.Result.ResultConflicts;
        /// info.Result.AncestorCsetIds must be set before the call, though it may be null.
        /// </summary>
        public void CalculateMerge(CalculateMergeResult info)
        {
            // One fetch covers all trees, so the ancestor choice and both GetTree calls below read
            // from this dictionary.
            Dictionary<long, TreeNode> indexedTrees = GetMergeTrees(info.Result.AncestorCsetIds);

            TreeNode ancestorTree = GetAncestorTree(
                info.Result.AncestorCsetIds, info.Result, indexedTrees);
            TreeNode srcTree = GetTree(mMergeSource.srcCsetId, indexedTrees);
            TreeNode dstTree = GetTree(mMergeSource.dstCsetId, indexedTrees);

            // info.DstTree keeps the tree obtained from GetTree; the reassignments of the dstTree
            // parameter inside CalculateConflicts don't replace it.
            info.DstTree = dstTree;
            info.AncestorTree = ancestorTree;

            info.Result.ResultConflicts = CalculateConflicts(
                ancestorTree, srcTree, info.DstTree);
        }

        /// <summary>
        /// Runs the builders and the pruner in a fixed order and returns the adjusted
        /// MergeTreeResult, or null when MergeTree produced none.
        /// </summary>
        public MergeTreeResult CalculateConflicts(
            TreeNode ancestorTree, TreeNode srcTree, TreeNode dstTree)
        {
            // TickCount is in milliseconds; subtracting two readings gives the elapsed time even
            // if the counter wraps in between.
            int startTime = Environment.TickCount;

            MergeDstTreeBuilder dstBuilder = GetDstTreeBuilder(
                ancestorTree, srcTree, dstTree);

            // Local changes go into the destination before the source builder is created, because
            // that builder's missing-node restorer takes this changed destination tree.
            dstTree = ApplyLocalChanges(dstBuilder, dstTree);

            MergeSrcTreeBuilder srcBuilder = GetSrcTreeBuilder(
                ancestorTree, srcTree, dstTree);

            // Solved conflicts are applied to both sides only when there are any; otherwise both
            // calls return their tree unchanged.
            srcTree = ApplyConflictsResolutionsOnSrc(srcBuilder, srcTree);
            dstTree = ApplyConflictsResolutionsOnDst(dstBuilder, dstTree);

            MergeTree pruner = new MergeTree();
            pruner.FindMerge(ancestorTree, srcTree, dstTree);

            // A null result skips AdjustResult and the timing log.
            if (pruner.Result == null)
                return pruner.Result;

            // srcBuilder is null when there are no previously solved conflicts, so its warnings
            // are passed as null, which the AdjustResult helpers treat as empty.
            AdjustResult(
                pruner.Result,
                dstBuilder.GetAddDependencies(),
                dstBuilder.GetMoveDependencies(),
                srcBuilder == null ? null : srcBuilder.PathInConflictWarnings,
                dstBuilder == null ? null : dstBuilder.PathInConflictWarnings,
                srcTree,
                dstTree);

            mLog.DebugFormat("Total calculate conflicts time {0} ms",
                Environment.TickCount - startTime);

            return pruner.Result;
        }

        /// <summary>
        /// Looks up the tree through the revision provider; a null tree becomes a CmException
        /// carrying the revision and repository ids. The itemId argument is not read here.
        /// </summary>
        public virtual TreeNode GetTreeForRevision(RepId repId, long revId, long itemId)
        {
            TreeNode tree = mTreeRevProvider.GetTreeForRevision(repId, revId);

            if (tree == null)
                throw new CmException(
                    "REV_NOT_FOUND_IN_REP", revId, repId);

            return tree;
        }

        /// <summary>
        /// Returns null when the id has no entry; GetTrees stores an entry for every requested id,
        /// so null here otherwise means the provider returned a null tree.
        /// </summary>
        protected static TreeNode GetTree(
            long csetId, Dictionary<long, TreeNode> indexedTrees)
        {
            TreeNode tree;

            if (indexedTrees.TryGetValue(csetId, out tree))
                return tree;

            return null;
        }

        /// <summary>
        /// Reinserts solved conflicts first, so the path-in-conflict passes and the writable xlink
        /// pass see them in the lists they scan. The source pass only removes conflicts; the
        /// destination pass also queues the source operation to apply. Warning lists are filled
        /// last.
        /// </summary>
        protected virtual void AdjustResult(
            MergeTreeResult result, IList<DiffChanged> addDependencies,
            IList<DiffMoved> moveDependencies,
            PathInConflictWarnings srcPathInConflictWarnings,
            PathInConflictWarnings dstPathInConflictWarnings,
            TreeNode srcTree, TreeNode dstTree)
        {
            AddSolvedConflictsToResult(result);

            AddDstAddToApply(addDependencies, result.AddDependencies);
            AddDstMovesToApply(moveDependencies, result.MoveDependencies);

            ResolveConflictsWithSrcPathInConflict(srcPathInConflictWarnings, result);
            ResolveConflictsWithDstPathInConflict(dstPathInConflictWarnings, result);

            AddPathInConflictWarnings(srcPathInConflictWarnings,
                result.PathInConflicWarnings);
            AddPathInConflictWarnings(dstPathInConflictWarnings,
                result.PathInConflicWarnings);

            FilterWarningsFromResolvedConflicts(result);

            AddXlinkWritableConflictsForSolvedConflicts(result);
        }

        /// <summary>
        /// Requests ancestors first, then source, then destination. For example, ancestors [10],
        /// source 15 and destination 12 give the request [10, 15, 12]. If an id repeats, the
        /// dictionary keeps the tree stored last for that id.
        /// </summary>
        protected Dictionary<long, TreeNode> GetMergeTrees(long[] ancestorCsetIds)
        {
            List<long> cSets = new List<long>();

            if (ancestorCsetIds != null)
                cSets.AddRange(ancestorCsetIds);

            cSets.Add(mMergeSource.srcCsetId);
            cSets.Add(mMergeSource.dstCsetId);

            return GetTrees(cSets.ToArray());
        }

        /// <summary>
        /// Maps trees to ids by position, so the provider must return at least csets.Length trees
        /// or the indexing throws.
        /// </summary>
        protected Dictionary<long, TreeNode> GetTrees(long[] csets)
        {
            int startTime = Environment.TickCount;

            Codice.CM.Common.Tree.TreeNode[] treeNodes = mTreeProvider.GetTrees(mMergeSource.repInfo.Id, csets);

            Dictionary<long, TreeNode> result =
                new Dictionary<long, TreeNode>(csets.Length);

            for (int i = 0; i < csets.Length; i++)
                result[csets[i]] = treeNodes[i];

            // Building the id list and timing string costs work, so it is done only when debug
            // logging is enabled.
            if (mLog.IsDebugEnabled())
            {
                int endTime = Environment.TickCount - startTime;

                mLog.DebugFormat("Merge get trees for csets {0} at repository {1}: {2} ms",
                    JoinCsets(",", csets), mMergeSource.repInfo.Id, endTime);
            }

            return result;
        }

        /// <summary>
        /// Turns each id into its decimal text and joins them; [10, 15, 12] becomes "10,15,12".
        /// </summary>
        protected static string JoinCsets(string separator, IList<long> csets)
        {
            string[] array = new string[csets.Count];

            for (int i = 0; i < csets.Count; i++)
                array[i] = csets[i].ToString();

            return string.Join(",", array);
        }

        /// <summary>
        /// Static, so all resolver instances share the one "FindMerge" logger.
        /// </summary>
        protected static readonly ILog mLog = LogManager.GetLogger("FindMerge");

        /// <summary>
        /// Local changes count only when both the workspace change holder and its Data are
        /// non-null.
        /// </summary>
        private bool HasLocalChanges()
        {
            return mMergeSource.wkChanges != null &&
                mMergeSource.wkChanges.Data != null;
        }

        /// <summary>
        /// Needs a non-null, non-empty list; this single test decides whether the source builder
        /// exists and whether conflict resolutions are applied at all.
        /// </summary>
        private bool HasSolvedConflicts()
        {
            return mMergeSource.PreviousSolvedConflicts != null &&
                mMergeSource.PreviousSolvedConflicts.Count > 0;
        }

        /// <summary>
        /// Always returns a builder, because local changes may need one even without solved
        /// conflicts; the restorers are enabled only when solved conflicts exist. The missing-node
        /// restorer gets the opposite side (source), and the deleted restorer gets the destination
        /// as it was before local changes.
        /// </summary>
        private MergeDstTreeBuilder GetDstTreeBuilder(
            TreeNode ancestorTree, TreeNode srcTree, TreeNode dstTree)
        {
            MergeDstTreeBuilder builder = new MergeDstTreeBuilder(this);

            if (!HasSolvedConflicts())
                return builder;

            builder.EnableMissingNodeRestorer(ancestorTree, srcTree);
            builder.EnableMovedNodeFinder(ancestorTree);
            builder.EnableDeletedRestorer(dstTree);

            return builder;
        }

        /// <summary>
        /// Mirror of GetDstTreeBuilder with the sides swapped, but returns null when there is
        /// nothing to resolve. The dstTree passed in already includes local changes.
        /// </summary>
        private MergeSrcTreeBuilder GetSrcTreeBuilder(
            TreeNode ancestorTree, TreeNode srcTree, TreeNode dstTree)
        {
            if (!HasSolvedConflicts())
                return null;

            MergeSrcTreeBuilder builder = new MergeSrcTreeBuilder(this);

            builder.EnableMissingNodeRestorer(ancestorTree, dstTree);
            builder.EnableMovedNodeFinder(ancestorTree);
            builder.EnableDeletedRestorer(srcTree);

            return builder;
        }

        /// <summary>
        /// BuildTreeToChange runs before ApplyChanges, and its returned tree is the one changed and
        /// handed on. With UseSecuredTrees set, a failure is logged at error and debug level and
        /// turned into a CmException with a fixed key; the original exception appears only in the
        /// log. Without that option the failure propagates unchanged.
        /// </summary>
        private TreeNode ApplyLocalChanges(MergeDstTreeBuilder dstBuilder, TreeNode dstTree)
        {
            if (!HasLocalChanges())
                return dstTree;

            dstTree = dstBuilder.BuildTreeToChange(dstTree);

            try
            {
                dstBuilder.ApplyChanges(dstTree, GetClientChanges());
                return dstTree;
            }
            catch(Exception ex)
            {
                if (!MergeOptionsChecker.IsOptionSet(
                        mMergeSource.mergeOptions, MergeOptions.UseSecuredTrees))
                    throw;

                mLog.ErrorFormat(
                    "The local changes cannot be applied, due presumably to the "+
                    "security permissions. Error: {0}",
                    ex.Message);

                mLog.DebugFormat(
                    "The local changes cannot be applied on destination tree {0}@{1}, due "+
                    "presumably to the security permissions. Error: {2}{3}{4}",
                    mMergeSource.dstCsetId,
                    mMergeSource.repInfo.Name,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                throw new CmException("PRUNED_MERGE_LOCAL_CHGS_CANNOT_BE_APPLIED");
            }
        }

        /// <summary>
        /// When local changes were applied, dstTree is already the tree returned by
        /// BuildTreeToChange in ApplyLocalChanges, so it is built only in the other case.
        /// </summary>
        private TreeNode ApplyConflictsResolutionsOnDst(MergeDstTreeBuilder dstBuilder, TreeNode dstTree)
        {
            if (!HasSolvedConflicts())
                return dstTree;

            if (!HasLocalChanges())
                dstTree = dstBuilder.BuildTreeToChange(dstTree);

            dstBuilder.ApplyConflicts(dstTree, GetSolvedConflicts());
            return dstTree;
        }

        /// <summary>
        /// srcBuilder exists whenever this gets past the first check, since GetSrcTreeBuilder
        /// creates it under the same HasSolvedConflicts condition.
        /// </summary>
        private TreeNode ApplyConflictsResolutionsOnSrc(MergeSrcTreeBuilder srcBuilder, TreeNode srcTree)
        {
            if (!HasSolvedConflicts())
                return srcTree;

            srcTree = srcBuilder.BuildTreeToChange(srcTree);
            srcBuilder.ApplyConflicts(srcTree, GetSolvedConflicts());
            return srcTree;
        }

        /// <summary>
        /// The as-cast gives null when Data is not a TreeChangedNode, and that null is what
        /// ApplyChanges receives.
        /// </summary>
        private TreeChangedNode GetClientChanges()
        {
            if (mMergeSource.wkChanges == null)
                return null;

            return mMergeSource.wkChanges.Data as TreeChangedNode;
        }

        private IList GetSolvedConflicts()
        {
            return mMergeSource.PreviousSolvedConflicts;
        }

        /// <summary>
        /// Appends the destination builder's add dependencies to the result; null or empty input
        /// changes nothing.
        /// </summary>
        private void AddDstAddToApply(
            IList<DiffChanged> dstAdds,
            DifferenceArray addDependencies)
        {
            if (dstAdds == null || dstAdds.Count == 0)
                return;

            foreach (DiffChanged add in dstAdds)
                addDependencies.Add(add);
        }

        /// <summary>
        /// Same as AddDstAddToApply, for move dependencies.
        /// </summary>
        private void AddDstMovesToApply(
            IList<DiffMoved> dstMoves,
            DifferenceArray moveDependencies)
        {
            if (dstMoves == null || dstMoves.Count == 0)
                return;

            foreach (DiffMoved mv in dstMoves)
                moveDependencies.Add(mv);
        }

        /// <summary>
        /// Copies the builder's path-in-conflict warnings into the result list; called once per
        /// side, so both sides end up in the same list.
        /// </summary>
        private void AddPathInConflictWarnings(
            PathInConflictWarnings warnings,
            ArrayList resultPathInConflictWarnings)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            warnings.CopyTo(resultPathInConflictWarnings);
        }

        /// <summary>
        ///  Checks list of previous solved conflicts and includes it in the new conflict list
        /// </summary>
        private void AddSolvedConflictsToResult(MergeTreeResult mergeTreeResult)
        {
            IList conflicts = GetSolvedConflicts();
            if (conflicts == null) return;

            // Each DirectoryConflict is routed to the result list for its type and orientation,
            // then replaces its equal entry there or is appended. A non-DirectoryConflict entry
            // ends the loop.
            for (int i = 0; i < conflicts.Count; i++)
            {
                if (!(conflicts[i] is DirectoryConflict conflict))
                    return;

                MergeConflictArray conflictList = GetSolvedConflictList(conflict, mergeTreeResult);

                // A conflict type with no matching list is logged and skipped, so it is left out
                // of the result.
                if (conflictList == null)
                {
                    mLog.ErrorFormat(
                        "The list for conflict 'Type:{0}-Src:-Dst:' is not found",
                        conflict.GetType(), conflict.SrcDiff.Path, conflict.DstDiff.Path
                    );
                    continue;
                }

                IncludeSolvedConflict(conflict, conflictList);
            }
        }

        /// <summary>
        /// For each solved conflict whose source is a changed or deleted writable xlink without a
        /// destination resolution, adds a WritableXlinkConflict with a null destination, unless one
        /// for the same xlink GUID is already in the result.
        /// </summary>
        private void AddXlinkWritableConflictsForSolvedConflicts(MergeTreeResult result)
        {
            IList conflicts = GetSolvedConflicts();

            if (conflicts == null)
                return;

            for (int i = 0; i < conflicts.Count; i++)
            {
                DirectoryConflict conflict = conflicts[i] as DirectoryConflict;
                if (conflict == null)
                    return;

                if (!NeedsExplodeXlinkChanges(conflict))
                    continue;

                // The cast holds because NeedsExplodeXlinkChanges returned true only after
                // confirming that SrcDiff is a DiffXlinkChanged.
                DiffXlinkChanged xlinkSrcDiff = (DiffXlinkChanged)conflict.SrcDiff;

                if (!ContainsXlinkConflict(xlinkSrcDiff, result.WritableXlinkConflicts))
                    result.WritableXlinkConflicts.Add(new WritableXlinkConflict(xlinkSrcDiff, null));
            }
        }

        private bool NeedsExplodeXlinkChanges(DirectoryConflict conflict)
        {
            // A conflict resolved with the destination's version keeps nothing from the source, so
            // it needs no xlink conflict.
            if (conflict.HasDestinationResolution())
                return false;

            // Only for xlink src changes
            if (conflict is WritableXlinkConflict)
                return false;

            DiffXlinkChanged xlinkSrcDiff = conflict.SrcDiff as DiffXlinkChanged;

            // Not xlink src change
            if (xlinkSrcDiff == null)
                return false;

            // The link must be a writable xlink to continue
            if (!xlinkSrcDiff.Xlink.Writable)
                return false;

            // Changed or deleted changes only
            return xlinkSrcDiff.Status == Difference.DiffNodeStatus.Changed ||
                xlinkSrcDiff.Status == Difference.DiffNodeStatus.Deleted;
        }

        /// <summary>
        /// Matches by xlink GUID, so several solved conflicts on the same xlink yield one entry.
        /// </summary>
        private bool ContainsXlinkConflict(
            DiffXlinkChanged xlinkSrcDiff,
            MergeConflictArray writableXlinksConflicts)
        {
            foreach(WritableXlinkConflict writableXlink in writableXlinksConflicts)
            {
                if (writableXlink.Src.Xlink.GUID == xlinkSrcDiff.Xlink.GUID)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Type tests run in this order and the first match wins, so if one listed type derives
        /// from another, the earlier test decides. Paired lists are told apart by the source diff's
        /// status. For example, an AddMoveConflict whose SrcDiff is Moved goes to MoveAddConflicts;
        /// otherwise it goes to AddMoveConflicts. Unlisted types return null.
        /// </summary>
        private MergeConflictArray GetSolvedConflictList(
            DirectoryConflict conflict, MergeTreeResult mergeTreeResult)
        {
            if (conflict is DivergentMoveConflict)
                return mergeTreeResult.DivergentMoveConflicts;

            if (conflict is CycleMoveConflict)
                return mergeTreeResult.CyleMoveConflicts;

            if (conflict is EvilTwinConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MovedEvilTwins;

                return mergeTreeResult.EvilTwins;
            }

            if (conflict is AddMoveConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MoveAddConflicts;

                return mergeTreeResult.AddMoveConflicts;
            }

            if (conflict is MoveSourceDeleteConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MoveSourceDeleteConflicts;

                return mergeTreeResult.DeleteMoveSourceConflicts;
            }

            if (conflict is MoveDeleteConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MoveDeleteConflicts;

                return mergeTreeResult.DeleteMoveConflicts;
            }

            if (conflict is LoadedTwiceConflict)
                return mergeTreeResult.LoadedTwiceConflicts;

            if (conflict is ChangeDeleteConflict)
            {
                // src delete and dst changes
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Deleted)
                    return mergeTreeResult.DeleteChangeConflicts;

                // src changes and dst delete
                return mergeTreeResult.ChangeDeleteConflicts;
            }

            if (conflict is ReadonlyXlinkConflict)
                return mergeTreeResult.ReadonlyXlinkConflicts;

            if (conflict is WritableXlinkConflict)
                return mergeTreeResult.WritableXlinkConflicts;

            return null;
        }

        /// <summary>
        /// For each solved directory conflict, drops the discarded-operation warnings whose item
        /// matches either side of the conflict, across all five warning lists.
        /// </summary>
        private void FilterWarningsFromResolvedConflicts(MergeTreeResult result)
        {
            IList conflicts = GetSolvedConflicts();

            if (conflicts == null)
                return;

            for (int i = 0; i < conflicts.Count; i++)
            {
                if (!(conflicts[i] is DirectoryConflict conflict))
                    return;

                // Writable conflicts don't have warnings
                if (conflict is WritableXlinkConflict)
                    continue;

                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedAddsWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedMovesWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedDeletesWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedChangedsWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedFSProtectionsWarnings);
            }
        }

        private void RemoveSolvedConflictFromWarningList(
            DirectoryConflict conflict, DifferenceArray warnings)
        {
            // Walks backwards so that RemoveAt doesn't shift entries that are still to be visited.
            for (int i = warnings.Count - 1; i >= 0; i--)
            {
                // ItemId is held as object, so Equals compares the boxed values rather than
                // references.
                object warUniqueId = ((Difference)warnings[i]).ItemId;

                // Remove warnings that are related to a solved conflict
                if (warUniqueId.Equals(conflict.SrcDiff.ItemId) ||
                    warUniqueId.Equals(conflict.DstDiff.ItemId))
                {
                    warnings.RemoveAt(i);
                    continue;
                }
            }
        }

        /// <summary>
        /// Replaces an equal entry in place, so the solved instance takes its slot; equality is
        /// whatever the conflict type's Equals defines.
        /// </summary>
        private void IncludeSolvedConflict(DirectoryConflict conflict, MergeConflictArray conflictList)
        {
            for (int j = 0; j < conflictList.Count; j++)
            {
                if (!conflict.Equals(conflictList[j]))
                    continue;

                conflictList[j] = conflict;
                return;
            }

            // matching conflict not found in the list
            conflictList.Add(conflict);
        }

        /// <summary>
        /// Drops source-side conflicts caused only by a path-in-conflict rename, or, for divergent
        /// moves and loaded-twice items, by a protected name at the same location. Every loop runs
        /// backwards because it removes while iterating. No operation is queued in its place.
        /// </summary>
        private void ResolveConflictsWithSrcPathInConflict(
            PathInConflictWarnings warnings,
            MergeTreeResult result)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            Dictionary<object, PathInConflictWarning> warningsByItem =
                warnings.GetPathInConflictWarningsByItemId();

            for (int i = result.MoveDeleteConflicts.Count - 1; i >= 0; i--)
            {
                MoveDeleteConflict conflict = result.MoveDeleteConflicts[i] as MoveDeleteConflict;

                if (!IsPathInConflicMove(conflict.SrcDiff as DiffMoved, warningsByItem))
                    continue;

                result.MoveDeleteConflicts.RemoveAt(i);
            }

            for (int i = result.MoveSourceDeleteConflicts.Count - 1; i >= 0; i--)
            {
                MoveSourceDeleteConflict conflict = result.MoveSourceDeleteConflicts[i] as MoveSourceDeleteConflict;

                if (!IsPathInConflicMove(conflict.SrcDiff as DiffMoved, warningsByItem))
                    continue;

                result.MoveSourceDeleteConflicts.RemoveAt(i);
            }

            for (int i = result.MovedEvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict conflict = result.MovedEvilTwins[i] as EvilTwinConflict;

                if (!IsPathInConflicMove(conflict.SrcDiff as DiffMoved, warningsByItem))
                    continue;

                result.MovedEvilTwins.RemoveAt(i);
            }

            for (int i = result.DivergentMoveConflicts.Count - 1; i >= 0; i--)
            {
                DivergentMoveConflict conflict = result.DivergentMoveConflicts[i] as DivergentMoveConflict;

                if (!IsPathInConflicMove(conflict.SrcDiff as DiffMoved, warningsByItem) &&
                    !IsSameLocationWithPathProtection(
                         conflict.Dst, conflict.Src, warningsByItem))
                    continue;

                result.DivergentMoveConflicts.RemoveAt(i);
            }

            for (int i = result.LoadedTwiceConflicts.Count - 1; i >= 0; i--)
            {
                LoadedTwiceConflict conflict = result.LoadedTwiceConflicts[i] as LoadedTwiceConflict;

                if (!IsSameLocationWithPathProtection(
                     conflict.Dst, conflict.Src, warningsByItem))
                    continue;

                result.LoadedTwiceConflicts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Destination-side counterpart. After each removal, the source diff is queued as an
        /// operation to apply, unless another remaining conflict still holds it.
        /// </summary>
        private void ResolveConflictsWithDstPathInConflict(
            PathInConflictWarnings warnings,
            MergeTreeResult result)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            Dictionary<object, PathInConflictWarning> warningsByItem =
                warnings.GetPathInConflictWarningsByItemId();

            for (int i = result.DeleteMoveConflicts.Count - 1; i >= 0; i--)
            {
                MoveDeleteConflict conflict = result.DeleteMoveConflicts[i] as MoveDeleteConflict;

                if (!IsPathInConflicMove(conflict.DstDiff as DiffMoved, warningsByItem))
                    continue;

                result.DeleteMoveConflicts.RemoveAt(i);
                // The conflict was removed just before this call, so the search inside
                // AddDeleteToApplyIfNeeded can't find the conflict being resolved.
                AddDeleteToApplyIfNeeded(conflict.SrcDiff, result);
            }

            for (int i = result.DeleteMoveSourceConflicts.Count - 1; i >= 0; i--)
            {
                MoveDeleteConflict conflict = result.DeleteMoveSourceConflicts[i] as MoveDeleteConflict;

                if (!IsPathInConflicMove(conflict.DstDiff as DiffMoved, warningsByItem))
                    continue;

                result.DeleteMoveSourceConflicts.RemoveAt(i);
                AddDeleteToApplyIfNeeded(conflict.SrcDiff, result);
            }

            for (int i = result.MovedEvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict conflict = result.MovedEvilTwins[i] as EvilTwinConflict;

                if (!IsPathInConflicMove(conflict.DstDiff as DiffMoved, warningsByItem))
                    continue;

                result.MovedEvilTwins.RemoveAt(i);
                AddMoveToApplyIfNeeded(conflict.SrcDiff as DiffMoved, result);
            }

            // Remove divergent moves RegNewName in the destination branch
            for (int i = result.DivergentMoveConflicts.Count - 1; i >= 0; i--)
            {
                DivergentMoveConflict conflict = result.DivergentMoveConflicts[i] as DivergentMoveConflict;

                if (!IsPathInConflicMove(conflict.DstDiff as DiffMoved, warningsByItem) &&
                    !IsSameLocationWithPathProtection(
                        conflict.Src, conflict.Dst, warningsByItem))
                    continue;

                result.DivergentMoveConflicts.RemoveAt(i);
                AddMoveToApplyIfNeeded(conflict.Src, result);
            }

            // Remove loaded twice conflicts
            for (int i = result.LoadedTwiceConflicts.Count - 1; i >= 0; i--)
            {
                LoadedTwiceConflict conflict = result.LoadedTwiceConflicts[i] as LoadedTwiceConflict;

                if (!IsSameLocationWithPathProtection(
                        conflict.Src, conflict.Dst, warningsByItem))
                    continue;

                result.LoadedTwiceConflicts.RemoveAt(i);
                AddAddToApplyIfNeeded(conflict.Src, result);
            }
        }

        /// <summary>
        /// Queues a source delete once. It is skipped if the delete is already queued or is still
        /// the source diff of a remaining delete-change, delete-move or delete-move-source
        /// conflict. Diffs are compared by reference.
        /// </summary>
        private void AddDeleteToApplyIfNeeded(Difference deleted, MergeTreeResult result)
        {
            if (result.DeletesToApply.Contains(deleted))
                return;

            // The change needs to be restored, we should remove the conflict too
            foreach (ChangeDeleteConflict changeDeleteConflict in result.DeleteChangeConflicts)
            {
                if (changeDeleteConflict.SrcDiff != deleted)
                    continue;

                return;
            }

            // The move needs to be restored, we should remove the conflict too
            foreach (MoveDeleteConflict moveDeleteConflict in result.DeleteMoveConflicts)
            {
                if (moveDeleteConflict.SrcDiff != deleted)
                    continue;

                return;
            }

            // The move source needs to be restored, we should remove the conflict too
            foreach (MoveSourceDeleteConflict moveSourceDeleteConflict in result.DeleteMoveSourceConflicts)
            {
                if (moveSourceDeleteConflict.SrcDiff != deleted)
                    continue;

                return;
            }

            result.DeletesToApply.Add(deleted);
        }

        /// <summary>
        /// Same rule for moves: it is queued only if not already present and not the source diff of
        /// any remaining conflict in the six move-related lists.
        /// </summary>
        private void AddMoveToApplyIfNeeded(DiffMoved moved, MergeTreeResult result)
        {
            if (result.MovesToApply.Contains(moved))
                return;

            // The move needs to be restored, we should remove the conflict too
            foreach (MoveDeleteConflict moveDeleteConflict in result.MoveDeleteConflicts)
            {
                if (moveDeleteConflict.SrcDiff != moved)
                    continue;

                return;
            }

            // The move source needs to be restored, we should remove the conflict too
            foreach (MoveSourceDeleteConflict moveSourceDeleteConflict in result.MoveSourceDeleteConflicts)
            {
                if (moveSourceDeleteConflict.SrcDiff != moved)
                    continue;

                return;
            }

            // The move needs to be restored, we should remove the conflict too
            foreach (DivergentMoveConflict divergentMoveConflict in result.DivergentMoveConflicts)
            {
                if (divergentMoveConflict.SrcDiff != moved)
                    continue;

                return;
            }

            // The move needs to be restored, we should remove the conflict too
            foreach (CycleMoveConflict cycleMoveConflict in result.CyleMoveConflicts)
            {
                if (cycleMoveConflict.SrcDiff != moved)
                    continue;

                return;
            }

            // The move needs to be restored, we should remove the conflict too
            foreach (AddMoveConflict addMoveConflict in result.MoveAddConflicts)
            {
                if (addMoveConflict.SrcDiff != moved)
                    continue;

                return;
            }

            // The moved evil twin needs to be restored, we should remove the conflict too
            foreach (EvilTwinConflict evilTwinConflict in result.MovedEvilTwins)
            {
                if (evilTwinConflict.SrcDiff != moved)
                    continue;

                return;
            }

            result.MovesToApply.Add(moved);
        }

        /// <summary>
        /// Same rule for adds, checked against loaded-twice, add-move, evil-twin and change-delete
        /// conflicts.
        /// </summary>
        private void AddAddToApplyIfNeeded(DiffChanged added, MergeTreeResult result)
        {
            if (result.AddsToApply.Contains(added))
                return;

            // The add needs to be restored, we should remove the conflict too
            foreach (LoadedTwiceConflict loadedTwiceConflict in result.LoadedTwiceConflicts)
            {
                if (loadedTwiceConflict.SrcDiff != added)
                    continue;

                return;
            }

            // The add needs to be restored, we should remove the conflict too
            foreach (AddMoveConflict addMoveConflict in result.AddMoveConflicts)
            {
                if (addMoveConflict.SrcDiff != added)
                    continue;

                return;
            }

            // The add needs to be restored, we should remove the conflict too
            foreach (EvilTwinConflict evilTwinConflict in result.EvilTwins)
            {
                if (evilTwinConflict.SrcDiff != added)
                    continue;

                return;
            }

            // The add needs to be restored, we should remove the conflict too
            foreach (ChangeDeleteConflict deleteChangeConflict in result.ChangeDeleteConflicts)
            {
                if (deleteChangeConflict.SrcDiff != added)
                    continue;

                return;
            }

            result.AddsToApply.Add(added);
        }

        /// <summary>
        /// True only for a move that keeps its parent (a rename) whose item has a warning and whose
        /// new name equals the warning's NewName; a null move, such as one from a failed as-cast,
        /// gives false.
        /// </summary>
        private bool IsPathInConflicMove(DiffMoved mv,
            Dictionary<object, PathInConflictWarning> warningsByItem)
        {
            if (mv == null)
                return false;

            if (!mv.SrcParentItemId.Equals(mv.DstParentItemId))
                return false;

            PathInConflictWarning warning;

            if (!warningsByItem.TryGetValue(mv.ItemId, out warning))
                return false;

            string dstName = MergePathOperations.GetName(mv.DstPath);

            return dstName == warning.NewName;
        }

        /// <summary>
        /// The warning is looked up on diffToCheck, so the callers swap arguments by side: the
        /// source pass passes (Dst, Src) and the destination pass passes (Src, Dst).
        /// </summary>
        private bool IsSameLocationWithPathProtection(
            Difference diff, Difference diffToCheck,
            Dictionary<object, PathInConflictWarning>  warningsByItem)
        {
            // Both items must sit under the same parent; otherwise they aren't at the same
            // location.
            if (!diff.ParentItemId.Equals(diffToCheck.ParentItemId))
                return false;

            PathInConflictWarning warning;

            if (!warningsByItem.TryGetValue(diffToCheck.ItemId, out warning))
                return false;

            string dstName = MergePathOperations.GetName(diffToCheck.Path);

            // Can the destination name be modified from the original one (param prunePath)?
            // This means that this destination path could have been a destination in a past
            // PruneMerge operation
            if (dstName != warning.NewName)
                return false;

            // The other side's name must equal the name the warning's new name was derived from,
            // as recovered by GetCleanName.
            string srcName = MergePathOperations.GetName(diff.Path);

            // Try to guess by the destination name if source name is the same without it
            string srcNameWarningClean = ConflictPath.GetCleanName(dstName);

            // Is the same source?
            // The item has been unprotected or deleted and added again in the same
            // location in the second merge orientation
            return srcName.Equals(srcNameWarningClean);
        }

        /// <summary>
        /// Default provider used when none is given; asks the data layer for the changeset trees
        /// from the root path "/".
        /// </summary>
        private class TreeProvider : ITreeProvider
        {
            public Codice.CM.Common.Tree.TreeNode[] GetTrees(RepId repId, long[] csIds)
            {
                return DataQueryFactory.Get().GetChangesetTrees(repId, csIds, "/");
            }
        }
    }
}
