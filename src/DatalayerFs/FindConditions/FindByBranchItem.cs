/*
 * Finds branches in which an item whose id passes a test was changed. It first reads the revisions
 * file for revisions of matching items and takes their changeset ids. It then reads the changesets
 * file for those changesets and collects their branch ids, so the two reads must run in this
 * order.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;
using System;

namespace DatalayerFs.FindConditions
{
    static class FindByBranchItem
    {
        internal static IFindCondition<BranchRow> Build(
            uint ipId,
            RepId repId,
            Func<int, bool> itemCondition,
            StorageFiles storageFiles)
        {
            List<int> csetIds = FindChangesetsWithItemChanged(
                ipId, repId, itemCondition, storageFiles);

            HashSet<int> brIds = FindBranchesForChangesets(
                ipId, repId, csetIds, storageFiles);

            return new FindByBranchIds(brIds);
        }

        static List<int> FindChangesetsWithItemChanged(
            uint ipId,
            RepId repId,
            Func<int, bool> itemCondition,
            StorageFiles storageFiles)
        {
            List<RevisionRow> revRows = RevisionReader.Read(
                new FindByRevisionItemIdCondition(itemCondition),
                storageFiles.GetRepositoryRevisionsDataFile(ipId, repId));

            // There is one changeset id per revision, so a changeset touching two matching items
            // appears twice. The HashSet built later removes such repeats.
            List<int> csetIds = new List<int>(revRows.Count);
            foreach (RevisionRow revRow in revRows)
                csetIds.Add(revRow.ChangesetId);
            return csetIds;
        }

        static HashSet<int> FindBranchesForChangesets(
            uint ipId,
            RepId repId,
            List<int> csetIds,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(ipId, repId));

            // For example, revisions in changesets 10 and 12, on branches 5 and 6, give {5, 6}. No
            // revisions give an empty set, and then no branch matches.
            HashSet<int> branchIds = new HashSet<int>();
            foreach (ChangesetRow changeset in changesets)
                branchIds.Add(changeset.BranchId);
            return branchIds;
        }
    }
}
