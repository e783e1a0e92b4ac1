/*
 * Runs a server-side merge-to: it takes an already calculated merge, optionally solves its
 * conflicts on the server, checks the result in and reports whether the destination branch still
 * needs a merge. Merge drives the sequence. SolveConflicts first merges file conflicts, then walks
 * writable xlink conflicts recursively into a tree of SolvedWritableXlinkConflict, and commits
 * that tree bottom-up before the top-level check-in. MergeSource.PreviousSolvedConflicts is shared
 * state: xlink resolution adds each handled conflict to it, and later checks and check-ins read
 * it. A conflict that can't be solved ends the operation with a MERGE_TO_FOUND_CONFLICTS exception
 * naming the root source.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Merge.MultiFile;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Merge.MergeTo;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Common.Tree;
using Codice.Client.Common.Xlinks;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Merge
{
    internal static class MergeTo
    {
        internal static MergeToResult Merge(
            MergeSource source,
            long dstBranchId,
            CalculateMergeResult mergeResult,
            string comment,
            Guid triggersGuid)
        {
            // The result always carries the calculated merge result. Later steps only add the
            // created changeset and may change the status.
            MergeToResult result = new MergeToResult();
            result.MergeResult = mergeResult.Result;

            // With no conflict data the result is returned at once, without checking anything in.
            if (result.MergeResult.ResultConflicts == null)
                return result;

            bool bSolveConflictsInServer = MergeOptionsChecker.IsOptionSet(
                source.mergeOptions, MergeOptions.SolveConflictsInServer);

            // Calculated before the unsolvable-conflicts check. It is null unless multi-file merge
            // is enabled and conflicts are solved on the server with nothing previously solved.
            MultiFileMergeTreeResult multiFileMergeResult = CalculateMergeMultiFile(
                mergeResult, source.PreviousSolvedConflicts, bSolveConflictsInServer);

            if (MergeToUnsolvedConflictsChecker.HasConflictsThatCannotBeSolved(
                    mergeResult.Result.ResultConflicts,
                    source.PreviousSolvedConflicts,
                    bSolveConflictsInServer))
                throw BuildConflictsException(source);

            // Must run before the top-level check-in. It commits the xlinked repositories and adds
            // their conflicts to source.PreviousSolvedConflicts, which that check-in reads.
            if (bSolveConflictsInServer)
                SolveConflicts(source, dstBranchId, multiFileMergeResult,
                    mergeResult, comment, triggersGuid);

            result.CreatedChangesetId = MergeToCheckinOperation.CheckInMergeTo(
                source,
                mergeResult.Result,
                mergeResult.AncestorTree,
                mergeResult.DstTree,
                comment,
                triggersGuid);

            // With CreateShelve the check-in gets branch id -1 in PerformCheckin, so the
            // branch-head comparison below is skipped.
            if (MergeOptionsChecker.IsOptionSet(source.mergeOptions,
                MergeOptions.CreateShelve))
                return result;

            // Compares the created changeset with the branch's last changeset. When the checker
            // reports a merge is needed between them, the status becomes MergeToResultMergeNeeded
            // and the two-heads situation is logged; otherwise the result is returned unchanged.
            long brHeadCsetId = DataQueryFactory.Get().GetLastChangesetOnBranch(
                source.repInfo.Id, source.dstBrId);

            if (!MergeNeededChecker.IsMergeNeeded(
                source.repInfo.Id,
                result.CreatedChangesetId,
                brHeadCsetId,
                dstBranchId,
                null,
                MergeNeededChecker.DefaultConnectionsProvider))
                return result;

            result.MergeResult.ResultStatus = MergeResultStatus.MergeToResultMergeNeeded;

            LogOperation(source, result, brHeadCsetId);
            return result;
        }

        /// <summary>
        /// Returns null to mean no multi-file merge. The null is still passed on to the
        /// file-conflict solver.
        /// </summary>
        static MultiFileMergeTreeResult CalculateMergeMultiFile(
            CalculateMergeResult mergeResult,
            MergeConflictArray previousSolvedConflicts,
            bool bSolveConflictsInServer)
        {
            if (!ServerConf.Get().EnableMultiFileMerge())
                return null;

            if (!bSolveConflictsInServer)
                return null;

            // Any previously solved conflict disables it. For example, a count of one returns
            // null, while a null or empty array continues.
            if (previousSolvedConflicts != null && previousSolvedConflicts.Count > 0)
                return null;

            return MergeMultiFile.Calculate(mergeResult);
        }

        static void SolveConflicts(
            MergeSource source,
            long dstBranchId,
            MultiFileMergeTreeResult multiFileMergeResult,
            CalculateMergeResult mergeResult,
            string comment,
            Guid triggersGuid)
        {
            IItemHandler itemHandler = (IItemHandler)ServiceGarage.Get().
                FindExternalService("ItemHandler");

            // File conflicts are merged outside the try block, so a failure here throws without
            // the cleanup below.
            MergeFileConflicts(
                source,
                multiFileMergeResult,
                mergeResult.Result.ResultConflicts,
                source,
                itemHandler);

            // Declared outside the try so that the cleanup can see whatever part of the xlink tree
            // was built before a failure.
            List<SolvedWritableXlinkConflict> xlinkConflicts =
                new List<SolvedWritableXlinkConflict>();
            try
            {
                IBranchHandler brHandler = (IBranchHandler)ServiceGarage.Get().
                    FindExternalService("BranchHandler");

                ExplodeWritableXlinks(
                    source,
                    mergeResult.Result,
                    string.Empty,
                    xlinkConflicts,
                    source,
                    brHandler,
                    itemHandler);

                CommitWritableXlinks(
                    source.repInfo,
                    brHandler.GetBranchInfo(source.repInfo.Id, dstBranchId),
                    xlinkConflicts,
                    comment,
                    triggersGuid,
                    brHandler,
                    itemHandler);
            }
            catch
            {
                // On any failure, removal receives the previously solved conflicts and the
                // partially built xlink tree, and the original exception is then rethrown
                // unchanged.
                RemoveNonCommittedFiles.Remove(
                    source.repInfo.Id,
                    source.PreviousSolvedConflicts,
                    xlinkConflicts,
                    itemHandler);
                throw;
            }
        }

        /// <summary>
        /// Resolves every writable xlink conflict of one merge level, depth-first. Each conflict is
        /// resolved into its own merge in the xlinked repository and its file conflicts are merged.
        /// It is then appended to xlinkConflicts and recorded as solved in mergeSource. Finally its
        /// nested xlink conflicts are processed into its Children list, with its full path as the
        /// parent path.
        /// </summary>
        static void ExplodeWritableXlinks(
            MergeSource mergeSource,
            MergeResult merges,
            string parentCmPath,
            List<SolvedWritableXlinkConflict> xlinkConflicts,
            MergeSource rootSource,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            if (merges.ResultConflicts.WritableXlinkConflicts == null ||
                merges.ResultConflicts.WritableXlinkConflicts.Count == 0)
                return;

            // Created lazily because each handled conflict is added to it below.
            if (mergeSource.PreviousSolvedConflicts == null)
                mergeSource.PreviousSolvedConflicts = new MergeConflictArray();

            foreach (WritableXlinkConflict conflict in merges.ResultConflicts.WritableXlinkConflicts)
            {
                SolvedWritableXlinkConflict result = WritableXlinkConflictResolver.ResolveConflict(
                    mergeSource, conflict, parentCmPath, brHandler, itemHandler);

                // Unlike the top level, this multi-file calculation isn't gated by server
                // configuration or by previously solved conflicts.
                MultiFileMergeTreeResult multiFileMergeResult = MergeMultiFile.Calculate(result.Result);

                // Always checked as if solving on the server. A failure at any depth reports the
                // root source, so the message names the top-level changeset and branch.
                if (MergeToUnsolvedConflictsChecker.HasConflictsThatCannotBeSolved(
                        result.Result.Result.ResultConflicts,
                        result.Source.PreviousSolvedConflicts,
                        true))
                    throw BuildConflictsException(rootSource);

                MergeFileConflicts(
                    result.Source,
                    multiFileMergeResult,
                    result.Result.Result.ResultConflicts,
                    rootSource,
                    itemHandler);

                // Added only after its files merged, so the list holds only conflicts that passed
                // every check.
                xlinkConflicts.Add(result);
                mergeSource.PreviousSolvedConflicts.Add(conflict);

                ExplodeWritableXlinks(
                    result.Source,
                    result.Result.Result,
                    result.FullCmPath,
                    result.Children,
                    rootSource,
                    brHandler,
                    itemHandler);
            }
        }

        /// <summary>
        /// Delegates to the file merger, which also promotes shelve revisions. A false return
        /// becomes a conflicts exception for the root source.
        /// </summary>
        static void MergeFileConflicts(
            MergeSource source,
            MultiFileMergeTreeResult multiFileMergeResult,
            MergeTreeResult mergeTreeResult,
            MergeSource rootSource,
            IItemHandler itemHandler)
        {
            if (MergeToFiles.SolveFileConflictsAndPromoteShelveRevisions(
                    source,
                    multiFileMergeResult,
                    mergeTreeResult,
                    itemHandler))
                return;

            throw BuildConflictsException(rootSource);
        }

        /// <summary>
        /// Commits one level of the xlink tree. For each conflict, the result xlink diff is built
        /// against the parent destination branch and stored on the conflict, and the xlinked branch
        /// is resolved. Its children are then committed with that branch as their parent
        /// destination, and only afterwards is this conflict's merge checked in. Because children
        /// go first, their result diffs already point to their new changesets when the level
        /// containing them is checked in.
        /// </summary>
        static void CommitWritableXlinks(
            RepositoryInfo parentRepInfo,
            BranchInfo parentDstBranch,
            List<SolvedWritableXlinkConflict> conflicts,
            string comment,
            Guid triggersGuid,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            foreach (SolvedWritableXlinkConflict conflict in conflicts)
            {
                DiffXlinkChanged resultXlinkDiff = MergeToXlinkResultBuilder.BuildResultXlinkDiff(
                    parentRepInfo.GetRepSpec(),
                    conflict.Source.repInfo.GetRepSpec(),
                    conflict.FullCmPath,
                    parentDstBranch,
                    conflict.Conflict);
                conflict.Conflict.SetResult(resultXlinkDiff);

                BranchInfo brInfo = SolveXlinkBranchInfo(
                    conflict.Source,
                    resultXlinkDiff.Xlink,
                    parentDstBranch,
                    brHandler,
                    itemHandler);

                if (conflict.Children.Count > 0)
                    CommitWritableXlinks(
                        conflict.Source.repInfo,
                        brInfo,
                        conflict.Children,
                        comment,
                        triggersGuid,
                        brHandler,
                        itemHandler);

                long createdCsetId = MergeToCheckinOperation.CheckInMergeTo(
                    conflict.Source,
                    conflict.Result.Result,
                    conflict.Result.AncestorTree,
                    conflict.Result.DstTree,
                    comment,
                    triggersGuid);

                // Set right after this conflict's own check-in, so a later failure leaves earlier
                // entries flagged committed and the rest not.
                conflict.IsCommitted = true;

                // Points the result xlink diff at the changeset just created.
                UpdateResultXlinkDiffChangeset(
                    conflict.Source.repInfo.Id,
                    WritableXlinkConflictResolver.GetResultDiff(conflict.Conflict),
                    createdCsetId,
                    itemHandler);
            }
        }

        /// <summary>
        /// The xlink takes a changeset GUID, so the created id is first resolved to its
        /// ChangesetInfo.
        /// </summary>
        static void UpdateResultXlinkDiffChangeset(
            RepId repId,
            DiffXlinkChanged resultDiff,
            long resultCsetId,
            IItemHandler itemHandler)
        {
            ChangesetInfo cset = itemHandler.GetChangesetInfo(repId, resultCsetId);
            resultDiff.Xlink.SetNewChangeset(cset.GUID);
        }

        /// <summary>
        /// Returns the branch on which the xlinked repository's merge is committed. A positive
        /// dstBrId already on the source is used directly. Otherwise the branch is derived by
        /// expanding the xlink from the changeset it points to and the parent destination branch.
        /// That id is then stored back into dstBrId, so the source and any later call use the same
        /// branch.
        /// </summary>
        static BranchInfo SolveXlinkBranchInfo(
            MergeSource xlinkMergeSource,
            Xlink resultXlink,
            BranchInfo parentDstBrInfo,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            if (xlinkMergeSource.dstBrId > 0)
                return brHandler.GetBranchInfo(
                    xlinkMergeSource.repInfo.Id,
                    xlinkMergeSource.dstBrId);

            ChangesetInfo dstInfo = itemHandler.GetChangesetInfo(
                xlinkMergeSource.repInfo.Id,
                resultXlink.ChangesetGuid);

            // An xlink pointing at an unknown changeset fails with CS_NOT_FOUND, naming it as
            // cs:<guid>@<repspec>.
            if (dstInfo == null)
            {
                throw new CmException("CS_NOT_FOUND", new object[1]{
                    string.Format("cs:{0}@{1}", resultXlink.ChangesetGuid, xlinkMergeSource.repInfo.GetRepSpec())});
            }

            var emptyPluginName = "";
            var result = XlinkBranchExpander.GetXlinkExpansionBranchInfo(
                xlinkMergeSource.repInfo,
                emptyPluginName,
                resultXlink,
                dstInfo.ChangesetId,
                parentDstBrInfo,
                parentDstBrInfo,
                true,
                new XlinkRulesUpdater(resultXlink),
                brHandler,
                itemHandler);

            xlinkMergeSource.dstBrId = result.Id;
            return result;
        }

        /// <summary>
        /// The arguments are the source changeset as '&lt;srcCsetId&gt;@&lt;repository name&gt;'
        /// and the destination branch name.
        /// </summary>
        static CmException BuildConflictsException(MergeSource source)
        {
            return new CmException(
                "MERGE_TO_FOUND_CONFLICTS",
                new object[]
                {
                    string.Format("{0}@{1}", source.srcCsetId, source.repInfo.Name),
                    ResolveBranchName.GetBranchName(source.repInfo.Id, source.dstBrId)
                });
        }

        static void LogOperation(
            MergeSource source,
            MergeToResult result,
            long brHeadCsetId)
        {
            if (!mOperationsLog.IsInfoEnabled())
                return;

            mOperationsLog.InfoFormat(
                "MergeTo leaves 2 heads on branch {0}@{1}. "
                + "A merge from the created cset ({2}) to the branch head ({3}) is needed.",
                ResolveBranchName.GetBranchName(source.repInfo.Id, source.dstBrId),
                source.repInfo.Name,
                result.CreatedChangesetId,
                brHeadCsetId);
        }

        static readonly ILog mOperationsLog = LogManager.GetLogger("Operations");
    }
}
