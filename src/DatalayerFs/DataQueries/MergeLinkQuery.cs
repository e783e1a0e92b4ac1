/*
 * Builds merge links, as pairs of changeset ids, from realizations of the "merge" link in one
 * repository, either for a single branch or for realizations newer than a date. Both paths look up
 * the link row by name, read the matching realizations and index the changeset rows involved by
 * object id. They then hand both to BuildMergeLinkArray, which turns object ids into changeset
 * ids. A repository without a "merge" link gives an empty array.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;

namespace DatalayerFs.DataQueries
{
    static class MergeLinkQuery
    {
        /// <summary>
        /// The index holds only this branch's changesets, so BuildMergeLinkArray keeps only links
        /// whose source and destination both lie in the branch.
        /// </summary>
        internal static MergeLink[] CalculateMergeLinksInBranch(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            LinkRow link = LinkQuery.FindLinkByName(orgId, repId, "merge", storageFiles);

            if (LinkRow.IsEmpty(ref link))
                return new MergeLink[0];

            List<ChangesetRow> csets = ChangesetQuery.GetAllBranchChangesets(
                orgId, repId, branchId, storageFiles);

            Dictionary<int, ChangesetRow> indexedCsets = new Dictionary<int, ChangesetRow>(
                csets.Count);

            // Holds the same ids as the dictionary keys, passed as a set to the realization
            // filter; a repeated Id makes the dictionary Add throw first.
            HashSet<int> csetIds = new HashSet<int>();

            foreach(ChangesetRow row in csets)
            {
                indexedCsets.Add(row.Id, row);
                csetIds.Add(row.Id);
            }

            List<LinkRealizationRow> linkRealizations =
                LinkRealizationReader.Read(
                  new FindByLinkRealizationTypeAndObjectsInBranch(link.Id, csetIds),
                  storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            return BuildMergeLinkArray(
                linkRealizations,
                indexedCsets);
        }

        internal static MergeLink[] CalculateMergeLinksNewerThan(
            uint orgId,
            RepId repId,
            DateTime date,
            StorageFiles storageFiles)
        {
            LinkRow link = LinkQuery.FindLinkByName(orgId, repId, "merge", storageFiles);

            if (LinkRow.IsEmpty(ref link))
                return new MergeLink[0];

            // Only the date filter limits these realizations, so their changesets must be fetched
            // separately by object id.
            List<LinkRealizationRow> linkRealizations =
                LinkRealizationReader.Read(
                  new FindByLinkRealizationTypeAndNewerThanDate(link.Id, date),
                  storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            Dictionary<int, ChangesetRow> indexedCsets =
                RequestLinkRealizationChangesets(orgId, repId, linkRealizations,
                    storageFiles);

            return BuildMergeLinkArray(
                linkRealizations,
                indexedCsets);
        }

        /// <summary>
        /// Collects both ends of every realization and reads their changeset rows in one pass. The
        /// list can hold an id more than once. Ids with no matching changeset are simply absent
        /// from the result.
        /// </summary>
        static Dictionary<int, ChangesetRow> RequestLinkRealizationChangesets(
            uint orgId,
            RepId repId,
            List<LinkRealizationRow> linkRealizations,
            StorageFiles storageFiles)
        {
            List<int> objids = new List<int>(linkRealizations.Count);

            foreach (LinkRealizationRow row in linkRealizations)
            {
                objids.Add(row.SrcId);
                objids.Add(row.DstId);
            }

            List<ChangesetRow> csets = ChangesetReader.Read(
                new FindByChangesetObjectIds(objids),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<int, ChangesetRow> indexedCsets = new Dictionary<int, ChangesetRow>(
                csets.Count);

            foreach (ChangesetRow csetRow in csets)
            {
                indexedCsets.Add(csetRow.Id, csetRow);
            }

            return indexedCsets;
        }

        /// <summary>
        /// Realizations whose source or destination object id is missing from indexedCsets are
        /// skipped, and the remaining links keep the order of linkRealizations.
        /// </summary>
        static MergeLink[] BuildMergeLinkArray(
            List<LinkRealizationRow> linkRealizations,
            Dictionary<int, ChangesetRow> indexedCsets)
        {
            List<MergeLink> links = new List<MergeLink>(
                linkRealizations.Count);

            foreach (LinkRealizationRow linkRealizationRow in linkRealizations)
            {
                MergeLink link = new MergeLink();

                ChangesetRow cset;

                if (!indexedCsets.TryGetValue(linkRealizationRow.SrcId, out cset))
                {
                    continue;
                }

                link.SrcCsetId = cset.ChangesetId;

                if (!indexedCsets.TryGetValue(linkRealizationRow.DstId, out cset))
                {
                    continue;
                }

                link.DstCsetId = cset.ChangesetId;

                links.Add(link);
            }

            return links.ToArray();
        }
    }
}
