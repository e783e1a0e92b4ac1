/*
 * Turns a calculated merge into a check-in on the destination branch, or into a shelve when
 * CreateShelve is set. The changed tree is built from the ancestor and destination trees plus the
 * resolved and previously solved conflicts, then serialized and paired with pending merge links
 * that record traceability. The check-in is first validated by TryCheckin and then performed by
 * PerformCheckin. Merge links come either from a standard merge description or, for shelve
 * sources, from links copied from the merges recorded into the shelve.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server.Checkin;
using Codice.Utils;

namespace Codice.CM.Server.Merge
{
    internal static class MergeToCheckinOperation
    {
        internal static long CheckInMergeTo(
            MergeSource mergeSource,
            MergeResult mergeResult,
            TreeNode ancestorTree,
            TreeNode dstTree,
            string comment,
            System.Guid triggersGuid)
        {
            // The unserialized tree is also passed to the merge-link builder, which derives its
            // changed checker from it.
            TreeChangedNode tree = BuildChangedTree(
                ancestorTree,
                dstTree,
                mergeResult.ResultConflicts,
                mergeSource.PreviousSolvedConflicts);

            SerializedTreeChangedNode chgTree =
                new SerializedTreeChangedNode(mergeSource.repInfo.Id, tree, true);

            SerializedPendingMergeLinks mergeLinks = BuildPendingMergeLink(
                mergeSource, mergeResult, ancestorTree, dstTree, tree);

            return CheckInMergeTo(
                mergeSource.repInfo.Id,
                mergeSource.dstBrId,
                mergeSource.dstCsetId,
                comment,
                chgTree,
                mergeLinks,
                mergeSource.mergeOptions,
                triggersGuid);
        }

        static long CheckInMergeTo(
            RepId repId,
            long brId,
            long parentCset,
            string comment,
            SerializedTreeChangedNode chgTree,
            SerializedPendingMergeLinks mergeLinks,
            MergeOptions options,
            System.Guid triggersGuid)
        {
            IItemHandler itemHandler = (IItemHandler)ServiceGarage.Get().
                FindExternalService("ItemHandler");

            // Validation runs first, and PerformCheckin is reached only if TryCheckin returns
            // without throwing.
            TryCheckin(
                repId,
                brId,
                parentCset,
                comment,
                chgTree,
                mergeLinks,
                options,
                itemHandler);

            return PerformCheckin(
                repId,
                brId,
                parentCset,
                comment,
                chgTree,
                mergeLinks,
                options,
                triggersGuid,
                itemHandler);
        }

        static void TryCheckin(
            RepId repId,
            long brId,
            long parentCset,
            string comment,
            SerializedTreeChangedNode chgTree,
            SerializedPendingMergeLinks mergeLinks,
            MergeOptions options,
            IItemHandler itemHandler)
        {
            // For a shelve only the comment length is checked, and the branch try-checkin is
            // skipped.
            if (MergeOptionsChecker.IsOptionSet(options, MergeOptions.CreateShelve))
            {
                Datalayer.CheckCommentLimit(comment);
                return;
            }

            TryCheckinSource source = new TryCheckinSource();
            // Changed-content checking is off, and the loaded changeset is the destination
            // changeset the merge was calculated against.
            source.bCheckChanged = false;
            source.loadedChangesetId = parentCset;
            source.pendingMergeLinks = mergeLinks;
            source.comment = comment;

            itemHandler.TryCheckIn(repId, brId, chgTree, source);
        }

        static long PerformCheckin(
            RepId repId,
            long brId,
            long parentCset,
            string comment,
            SerializedTreeChangedNode chgTree,
            SerializedPendingMergeLinks mergeLinks,
            MergeOptions options,
            System.Guid triggersGuid,
            IItemHandler itemHandler)
        {
            CheckinSource source = new CheckinSource();
            source.parentCset = parentCset;
            source.comment = comment;
            source.pendingMergeLinks = mergeLinks;

            // With CreateShelve, -1 is passed instead of the destination branch id.
            if (MergeOptionsChecker.IsOptionSet(options, MergeOptions.CreateShelve))
                brId = -1;

            CheckInResult result;
            // Only server-solved merges pass triggersGuid, through the internal handler. The plain
            // CheckIn path doesn't use it.
            if (MergeOptionsChecker.IsOptionSet(options, MergeOptions.SolveConflictsInServer))
            {
                IInternalServerHandler internalServerHandler = itemHandler as IInternalServerHandler;
                result = internalServerHandler.InternalCheckInForServerMergeTo(
                   repId, brId, chgTree, source, triggersGuid);
                return result.CreatedChangesetId;
            }

            result = itemHandler.CheckIn(repId, brId, chgTree, source);
            return result.CreatedChangesetId;
        }

        /// <summary>
        /// Source changeset ids below -1 take the apply-shelve path. For example, -2 does, while -1
        /// or any id from 0 up builds a standard link.
        /// </summary>
        static SerializedPendingMergeLinks BuildPendingMergeLink(
            MergeSource mergeSource,
            MergeResult mergeResult,
            TreeNode ancestorTree,
            TreeNode dstTree,
            TreeChangedNode chgTree)
        {
            if (mergeSource.srcCsetId < -1)
                return BuildApplyShelvePendingMergeLink(mergeSource, mergeResult, chgTree);

            return BuildStandardMergePendingMergeLink(
                mergeSource, mergeResult, ancestorTree, dstTree, chgTree);
        }

        /// <summary>
        /// Builds one link from ancestor to source, with the merge type and the per-revision merges
        /// computed from the conflicts and the changed tree. Unless EnsureNoDstChanges is set, the
        /// skip-merge-needed-check link from CheckinHackOptions is appended, so the array has one
        /// or two entries.
        /// </summary>
        static SerializedPendingMergeLinks BuildStandardMergePendingMergeLink(
            MergeSource mergeSource,
            MergeResult mergeResult,
            TreeNode ancestorTree,
            TreeNode dstTree,
            TreeChangedNode chgTree)
        {
            PendingMergeLink mergeLink = new PendingMergeLink(
                mergeSource.ancestorCsetId,
                mergeSource.srcCsetId,
                MergeTypeTranslator.GetMergeType(mergeSource),
                MergeToRevisionMergeCalculator.GetRevisionMerges(
                    mergeResult.ResultConflicts,
                    mergeSource.PreviousSolvedConflicts,
                    MergeToChangedChecker.Build(chgTree),
                    new MergeToRevisionTreeProvider(ancestorTree, dstTree),
                    new DeletedTreeRestorer(dstTree)));

            if (MergeOptionsChecker.IsOptionSet(
                mergeSource.mergeOptions, MergeOptions.EnsureNoDstChanges))
                return new SerializedPendingMergeLinks(new PendingMergeLink[1] { mergeLink });

            return new SerializedPendingMergeLinks(new PendingMergeLink[2] {
                mergeLink,
                CheckinHackOptions.BuildSkipMergeNeededCheckOptionMergeLink()});
        }

        static TreeChangedNode BuildChangedTree(
            TreeNode ancestorTree,
            TreeNode dstTree,
            MergeTreeResult resultConflicts,
            MergeConflictArray solvedConflicts)
        {
            return MergeToTreeBuilder.BuildChangedTree(
                ancestorTree,
                dstTree,
                resultConflicts,
                solvedConflicts);
        }

        /// <summary>
        /// Reuses the merge links recorded into the shelve, but only when traceability holds.
        /// Otherwise, or when none are found, only the skip-merge-needed-check link is returned, or
        /// null when EnsureNoDstChanges is set.
        /// </summary>
        static SerializedPendingMergeLinks BuildApplyShelvePendingMergeLink(
            MergeSource mergeSource,
            MergeResult mergeResult,
            TreeChangedNode chgTree)
        {
            System.Collections.IList oldMergeLinks = IsOriginalMergeTraceabilityValid(
                mergeSource, mergeResult.AncestorCsetIds)
                ? FindMergeLinksToShelve(mergeSource.repInfo.Id, mergeSource.srcCsetId)
                : null;

            if (oldMergeLinks == null || oldMergeLinks.Count == 0)
            {
                if (MergeOptionsChecker.IsOptionSet(
                    mergeSource.mergeOptions, MergeOptions.EnsureNoDstChanges))
                    return null;

                return new SerializedPendingMergeLinks(new PendingMergeLink[1]{
                    CheckinHackOptions.BuildSkipMergeNeededCheckOptionMergeLink()});
            }

            System.Collections.Generic.List<PendingMergeLink> mergeLinks =
                new System.Collections.Generic.List<PendingMergeLink>(oldMergeLinks.Count);
            // Links named 'interval' are skipped here. GetMergeTypeFromName doesn't accept that
            // name, so keeping them would throw NotSupportedException.
            foreach (MergeLinkRealizationInfo link in oldMergeLinks)
            {
                if (link.LinkName == "interval")
                    continue;

                // A link with no base object gets -1 as its base. The changes of each link are
                // read again from the data layer by link id.
                mergeLinks.Add(new PendingMergeLink(
                    link.BaseObject == null ? -1 : ((ChangesetInfo)link.BaseObject).ChangesetId,
                    ((ChangesetInfo)link.SourceObject).ChangesetId,
                    GetMergeTypeFromName(link.LinkName),
                    DataQueryFactory.Get().GetMergeLinkChanges(mergeSource.repInfo.Id, link.Id)));
            }

            if (!MergeOptionsChecker.IsOptionSet(
                mergeSource.mergeOptions, MergeOptions.EnsureNoDstChanges))
                mergeLinks.Add(CheckinHackOptions.BuildSkipMergeNeededCheckOptionMergeLink());

            return new SerializedPendingMergeLinks(mergeLinks.ToArray());
        }

        /// <summary>
        /// True only when there is exactly one ancestor, the merge isn't subtractive, and that
        /// ancestor equals the destination changeset. For example, ancestors {42} with dstCsetId 42
        /// pass, while {42} with 41, or {40, 42}, fail.
        /// </summary>
        static bool IsOriginalMergeTraceabilityValid(
            MergeSource mergeSource,
            long[] ancestorCsetIds)
        {
            if (ancestorCsetIds.Length != 1)
                return false;

            if (MergeOptionsChecker.IsSubstractive(mergeSource.mergeOptions))
                return false;

            return ancestorCsetIds[0] == mergeSource.dstCsetId;
        }

        /// <summary>
        /// Queries the merges whose destination changeset is srcCsetId.
        /// </summary>
        static System.Collections.IList FindMergeLinksToShelve(
            RepId repId,
            long srcCsetId)
        {
            Predicate srcPredicate = new Predicate("=", srcCsetId);
            srcPredicate.FieldType = EnumQueryAttributeType.MergeDstChangeset;

            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Merge;
            query.Conditions = srcPredicate;

            return DataQueryFactory.Get().GetObjectsForRepositoryQuery(repId, query);
        }

        /// <summary>
        /// Maps stored link names to MergeType. Any other name, including 'interval', throws
        /// NotSupportedException.
        /// </summary>
        static MergeType GetMergeTypeFromName(string mergeType)
        {
            switch (mergeType)
            {
            case "merge": return MergeType.Merge;
            case "cherrypick": return MergeType.Cherrypicking;
            case "intervalcherrypick": return MergeType.IntervalCherrypick;
            case "cherrypicksubtractive": return MergeType.CherrypickSubtractive;
            case "intervalcherrypicksubtractive": return MergeType.IntervalCherrypickSubtractive;
            }
            throw new System.NotSupportedException(
                "Not supported merge type " + mergeType);
        }
    }
}
