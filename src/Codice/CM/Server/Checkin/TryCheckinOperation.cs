/*
 * Runs the checks a checkin must pass before it is committed, without writing anything, and
 * returns the per-node checkin exceptions it finds. The checks run in order: the loaded changeset
 * must exist, the changed tree must be intact, and a server tree must be present when there are
 * changes. Unless the options skip it, the branch head must not need merging into the loaded
 * changeset. Only then are the changed and server trees compared node by node, and the elapsed
 * time is logged.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.LogWrapper;
using System;

namespace Codice.CM.Server.Checkin
{
    internal static class TryCheckinOperation
    {
        internal static CheckinException[] Run(
            RepId repId,
            long brId,
            TreeChangedNode changedTree,
            TreeNode serverTree,
            long loadedChangesetId,
            PendingMergeLink[] pendingMergeLinks,
            TryCheckinOptions options)
        {
            // Environment.TickCount gives milliseconds, used only for the timing log line below.
            int time = System.Environment.TickCount;

            ExistingCsetChecker.CheckChangesetExists(
                repId, loadedChangesetId, CmException.UserReadableNames.ObjectNotFoundById);

            TreeExceptionManager.CheckTreeIntegrity(repId, changedTree);

            // A null changed tree is allowed without a server tree; only actual changes need the
            // loaded tree to compare against.
            if (changedTree != null)
                CmAssert.CheckNull(serverTree, "The tree loaded can't be null");

            // The merge check throws instead of returning, so a checkin that needs a merge never
            // reaches the tree comparison.
            if (!options.HasFlag(TryCheckinOptions.SkipCheckMergeNeeded))
                CheckMergeNeeded(repId, brId, loadedChangesetId, pendingMergeLinks);

            CheckinException[] checkinExceptions =
                TreeExceptionManager.CheckSameDataAndConsistentParentException(
                    changedTree, serverTree,
                    loadedChangesetId, options.HasFlag(TryCheckinOptions.CheckChanged));

            mLogCi.InfoFormat("Try checkin : {0}ms", (System.Environment.TickCount - time));

            return checkinExceptions;
        }

        static void CheckMergeNeeded(
            RepId repId,
            long brId,
            long loadedChangesetId,
            PendingMergeLink[] pendingMergeLinks)
        {
            // The branch's latest changeset is compared with the one the client loaded. If the
            // head is neither the same changeset, already merged nor a parent of the loaded one,
            // the checkin must merge first.
            long headChangesetId = DataQueryFactory.Get().GetLastChangesetOnBranch(repId, brId);

            if (MergeNeededChecker.IsMergeNeeded(
                repId, headChangesetId, loadedChangesetId,brId, pendingMergeLinks,
                MergeNeededChecker.DefaultConnectionsProvider))
            {
                throw MergeNeededExceptionBuilder.BuildMergeNeededException(
                    repId, loadedChangesetId, headChangesetId);
            }
        }

        private static readonly ILog mLogCi = LogManager.GetLogger("Checkin");
    }
}
