/*
 * Builds the history of one item for the web API: it resolves the item at a path in a changeset,
 * loads its revision history, and adds move and removal records found by item-id queries. Owner
 * SEIDs and branch ids from all three sources are gathered first and resolved to names in bulk, so
 * each model builder only does dictionary lookups. Branch names come first from the HistoryBranch
 * entries of the history and then from a lookup of just the ids still missing. The result
 * concatenates revisions, then moves, then removals, each mapped to a HistoryModel.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Client.Commands.WkTree;
using Codice.Utils;
using Codice.LogWrapper;

using WebAdmin.WebApi.Models;
using DataContracts = WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class HistoryQuery : IHistoryQuery
    {
        /// <summary>
        /// The result is built lazily with Select and Concat, so the Build* methods and their
        /// dictionary lookups run only when the caller enumerates the returned sequence.
        /// </summary>
        IEnumerable<DataContracts.HistoryModel> IHistoryQuery.Get(
            RepId repId,
            int changesetId,
            string path,
            SEID seid)
        {
            TreeNode revisionNode = AuthenticatedCall.Run<TreeNode>(
                seid,
                () =>
                {
                    return GetItemHandler().GetChangesetTree(
                        repId,
                        changesetId,
                        path,
                        TreeOptions.None).Data;
                });

            // A path with no tree node in the changeset gives null, not an empty sequence, so
            // callers must check for null.
            if (revisionNode == null)
                return null;

            // The history mixes entry kinds; revisions and branch entries are split out below by
            // type test, and entries of any other kind are ignored.
            IEnumerable<HistoryBase> historyBase = AuthenticatedCall.Run<HistoryBase[]>(
                seid,
                () =>
                {
                    return GetItemHandler().GetRevisionHistory(
                        repId,
                        revisionNode.RevInfo.ItemId);
                });

            IEnumerable<HistoryRevision> historyRevs = historyBase
                .Where(item => item is HistoryRevision)
                .Cast<HistoryRevision>();

            // Both queries select by the item id of the resolved node and differ only in the
            // boolean argument; each result set is typed by the object kind requested from
            // ObjectFinder.
            Query historyItemIdQuery = QueryBuilder.BuildHistoryItemIdQuery(
                revisionNode.RevInfo.ItemId, false);
            Query historyItemIdMovedQuery = QueryBuilder.BuildHistoryItemIdQuery(
                revisionNode.RevInfo.ItemId, true);

            IEnumerable<MoveRealizationInfo> moved = ObjectFinder.FindObjects
                <MoveRealizationInfo>(
                repId, historyItemIdQuery, seid);

            IEnumerable<RemovedRealizationInfo> deleted = ObjectFinder.FindObjects
                <RemovedRealizationInfo>(
                repId, historyItemIdMovedQuery, seid);

            // Every owner SEID that the Build* methods look up is collected by GetSeids, so all
            // owners are resolved in this single call.
            Dictionary<SEID, string> solvedSeids = mSeidNameResolver.ResolveSeidNames(
                GetSeids(historyRevs, moved, deleted));

            Dictionary<long, string> branchNames = GetHistoryBranchNames(
                historyBase.Where(item => item is HistoryBranch).Cast<HistoryBranch>());

            // Only ids not already named are looked up, so copying the results in below adds
            // entries and never replaces a name taken from the history.
            Dictionary<long, string> solvedMovedBranchNames = SolveMovedAndDeletedBranchNames(
                repId, branchNames, moved, deleted, seid);

            foreach (KeyValuePair<long, string> branchName in solvedMovedBranchNames)
            {
                branchNames[branchName.Key] = branchName.Value;
            }

            return historyRevs
                .Select(
                    historyRev => BuildHistoryModelFromRevision(
                        historyRev, branchNames, solvedSeids))
                .Concat(
                    moved.Select(
                        info => BuildHistoryModelFromMoved(
                            info, branchNames, solvedSeids)))
                .Concat(
                    deleted.Select(
                        info => BuildHistoryModelFromDeleted(
                            info, branchNames, solvedSeids)));
        }

        /// <summary>
        /// Collects owners from each revision, from the destination directory revision of each move
        /// and from the directory revision of each removal; Distinct keeps each SEID once for the
        /// resolver.
        /// </summary>
        static IEnumerable<SEID> GetSeids(
            IEnumerable<HistoryRevision> revs,
            IEnumerable<MoveRealizationInfo> moved,
            IEnumerable<RemovedRealizationInfo> deleted)
        {
            return revs.Select(rev => rev.Owner)
                       .Concat(moved.Select(rev => rev.DstDirRev.Owner))
                       .Concat(deleted.Select(rev => rev.DirRev.Owner))
                       .Distinct();
        }

        /// <summary>
        /// Maps branch id to name; null entries are skipped, and with duplicate ids the last entry
        /// wins.
        /// </summary>
        static Dictionary<long, string> GetHistoryBranchNames(
            IEnumerable<HistoryBranch> branches)
        {
            Dictionary<long, string> result = new Dictionary<long, string>();

            foreach (HistoryBranch historyBranch in branches.Where(
                item => item != null).Cast<HistoryBranch>())
            {
                result[historyBranch.Id] = historyBranch.Name;
            }

            return result;
        }

        /// <summary>
        /// Example: a move with destination branch 5 and source branch 7 plus a removal on branch
        /// 5, with 5 already in solvedBranches, leaves only 7 to look up. The returned dictionary
        /// holds just the newly named ids.
        /// </summary>
        static Dictionary<long, string> SolveMovedAndDeletedBranchNames(
            RepId repId,
            Dictionary<long, string> solvedBranches,
            IEnumerable<MoveRealizationInfo> moved,
            IEnumerable<RemovedRealizationInfo> deleted,
            SEID seid)
        {
            IEnumerable<long> unsolvedBranchIds = moved.Select(rev => rev.DstDirRev.BranchId)
                .Concat(moved.Select(rev => rev.SrcDirRev.BranchId))
                .Concat(deleted.Select(rev => rev.DirRev.BranchId)).Where(
                branchId => !solvedBranches.ContainsKey(branchId)).Distinct();

            return ObjectFinder.GetBranchNames(repId, unsolvedBranchIds, seid);
        }

        /// <summary>
        /// A ParentRevisionId of -1 marks the first revision of the item, reported as Added; any
        /// other value is reported as Changed. The changeset and revision ids are narrowed to int
        /// by cast.
        /// </summary>
        DataContracts.HistoryModel BuildHistoryModelFromRevision(
            HistoryRevision historyRev,
            Dictionary<long, string> branchNames,
            Dictionary<SEID, string> seids)
        {
            return new DataContracts.HistoryModel()
            {
                Branch = branchNames[historyRev.BranchId],
                Changeset = (int)historyRev.ChangeSet,
                Comment = historyRev.Comment,
                Date = historyRev.UtcTimeStamp,
                Owner = seids[historyRev.Owner],
                ParentRevision = (int)historyRev.ParentRevisionId,
                Revision = (int)historyRev.Id,
                Type = historyRev.ParentRevisionId == -1 ? HistoryType.Added : HistoryType.Changed
            };
        }

        /// <summary>
        /// Move records have no separate parent, so both Revision and ParentRevision carry the move
        /// id; branch, changeset, date and owner come from the destination directory revision.
        /// </summary>
        DataContracts.HistoryModel BuildHistoryModelFromMoved(
            MoveRealizationInfo move,
            Dictionary<long, string> branchNames,
            Dictionary<SEID, string> seids)
        {
            return new DataContracts.HistoryModel()
            {
                Branch = branchNames[move.DstDirRev.BranchId],
                Changeset = (int)move.DstDirRev.Changeset,
                Comment = string.Format(
                    "Moved from {0} to {1}",
                    move.SrcCmPath,
                    move.DstCmPath),
                Date = move.DstDirRev.UtcTimeStamp,
                Owner = seids[move.DstDirRev.Owner],
                ParentRevision = (int)move.Id,
                Revision = (int)move.Id,
                Type = HistoryType.Moved
            };
        }

        /// <summary>
        /// Built like a move entry, but from the directory revision of the removal and with a
        /// comment naming the removed path.
        /// </summary>
        DataContracts.HistoryModel BuildHistoryModelFromDeleted(
            RemovedRealizationInfo deleted,
            Dictionary<long, string> branchNames,
            Dictionary<SEID, string> seids)
        {
            return new DataContracts.HistoryModel()
            {
                Branch = branchNames[deleted.DirRev.BranchId],
                Changeset = (int)deleted.DirRev.Changeset,
                Comment = "Removed " + deleted.CmPath,
                Date = deleted.DirRev.UtcTimeStamp,
                Owner = seids[deleted.DirRev.Owner],
                ParentRevision = (int)deleted.Id,
                Revision = (int)deleted.Id,
                Type = HistoryType.Deleted
            };
        }

        /// <summary>
        /// Looks the handler up on every call rather than keeping it.
        /// </summary>
        static IItemHandler GetItemHandler()
        {
            return (IItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        static IBranchHandler GetBranchHandler()
        {
            return (IBranchHandler)ServiceGarage.Get().FindExternalService("BranchHandler");
        }

        /// <summary>
        /// Instance field, so each HistoryQuery has its own resolver.
        /// </summary>
        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
