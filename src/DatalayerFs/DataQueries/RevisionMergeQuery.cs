/*
 * Reads revision-merge rows from a repository's revision merges file and turns them into result
 * objects. The rows are picked by one changeset, by every revision of an item, by every changeset
 * of a branch, or by one link realization, and each query passes the caller's change type into the
 * find condition. The RevisionMergeData path keeps only rows whose link realization survives
 * IncompleteLinkRealizationRowFilter. The RevisionMerge path attaches the MergeLinkRealizationInfo
 * that LinkQuery returns and drops rows that get none. GetMergeLinkChanges works differently: it
 * maps rows to item-level MergeChange values through the revision index cache.
 */
using System;
using System.Collections.Generic;
using DatalayerFs.Serializers;
using DatalayerFs.FindConditions;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Data;
using DatalayerFs.Caches;
using LinkRealizationReader = DatalayerFs.Serializers.LinkRealizationReader;
using RevisionMergeReader = DatalayerFs.Serializers.RevisionMergeReader;

namespace DatalayerFs.DataQueries
{
    internal static class RevisionMergeQuery
    {
        /// <summary>
        /// Used only by GetMergeLinkChanges, where it takes the place of a caller-supplied change
        /// type in the find condition.
        /// </summary>
        const short ALL_MERGE_CHANGE_TYPES = 63;

        /// <summary>
        /// Results pass through BuildRevisionMergeDataList, so rows whose link realization is
        /// filtered out as incomplete never reach the caller.
        /// </summary>
        internal static List<RevisionMergeData> GetRevisionMergeDataForCset(
            uint orgId,
            RepId repId,
            int csetId,
            MergeChangeType changeType,
            StorageFiles storageFiles)
        {
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeChangesetId(csetId, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));
            
            return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
        }
        
        /// <summary>
        /// An item has one row per revision, so this first collects the ids of all the item's
        /// revisions. It then reads the merges whose revision id is in that list.
        /// </summary>
        internal static List<RevisionMergeData> GetRevisionMergeDataForItem(
            uint orgId,
            RepId repId,
            int itemId,
            MergeChangeType changeType,
            StorageFiles storageFiles)
        {
            List<int> revIds = GetRevisionIdsForItem(
                itemId, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
            
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeRevisionId(revIds, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
        }

        /// <summary>
        /// Rows come from every changeset that ChangesetQuery.GetCompleteBranchChangesets returns
        /// for the branch. Those ids are gathered in the order returned and searched in one read of
        /// the merges file.
        /// </summary>
        internal static List<RevisionMergeData> GetRevisionMergeDataForBranch(
            uint orgId,
            RepId repId,
            int branchId,
            MergeChangeType changeType,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> changesets =
                ChangesetQuery.GetCompleteBranchChangesets(orgId, repId, branchId, storageFiles);

            List<int> csetIds = new List<int>(changesets.Count);
            foreach (ChangesetRow changeset in changesets)
                csetIds.Add(changeset.ChangesetId);
            
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeChangesetIds(csetIds, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
        }

        /// <summary>
        /// Same as the other RevisionMergeData queries, but the rows are selected by the link
        /// realization they belong to.
        /// </summary>
        internal static List<RevisionMergeData> GetRevisionMergeDataForLinkRealization(
            uint orgId,
            RepId repId,
            int linkRealId,
            MergeChangeType changeType,
            StorageFiles storageFiles)
        {
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeLinkRealizationId(linkRealId, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            return BuildRevisionMergeDataList(orgId, repId, revisionMerges, storageFiles);
        }

        /// <summary>
        /// Array variant of the changeset query. The two caches are used only further down, when
        /// LinkQuery loads the link realization for each row.
        /// </summary>
        internal static RevisionMerge[] GetRevisionMergesForChangeset(
            uint orgId,
            RepId repId,
            int csetId,
            MergeChangeType changeType,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeChangesetId(csetId, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));
            
            return BuildRevisionMergeArray(orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Branch variant of the array queries: changeset ids are gathered as in
        /// GetRevisionMergeDataForBranch, then the rows are built into RevisionMerge objects.
        /// </summary>
        internal static RevisionMerge[] GetRevisionMergesForBranch(
            uint orgId,
            RepId repId,
            int branchId,
            MergeChangeType changeType,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> changesets =
                ChangesetQuery.GetCompleteBranchChangesets(orgId, repId, branchId, storageFiles);

            List<int> csetIds = new List<int>(changesets.Count);
            foreach (ChangesetRow changeset in changesets)
                csetIds.Add(changeset.ChangesetId);
            
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeChangesetIds(csetIds, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            return BuildRevisionMergeArray(orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Item variant of the array queries: the rows are selected by the ids of all the item's
        /// revisions.
        /// </summary>
        internal static RevisionMerge[] GetRevisionMergesForItem(
            uint orgId,
            RepId repId,
            int itemId,
            MergeChangeType changeType,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> revIds = GetRevisionIdsForItem(
                itemId, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeRevisionId(revIds, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));
            
            return BuildRevisionMergeArray(orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
        }

        internal static RevisionMerge[] GetRevisionMergesForLinkRealization(
            uint orgId,
            RepId repId,
            int linkRealizationId,
            MergeChangeType changeType,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeLinkRealizationId(linkRealizationId, (short)changeType),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            return BuildRevisionMergeArray(orgId, repId, revisionMerges, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Produces one MergeChange per row of the merge link, keyed by item id rather than
        /// revision id. Source and destination revision ids are resolved to items in a single
        /// batched lookup before the loop runs.
        /// </summary>
        internal static MergeChange[] GetMergeLinkChanges(
            uint orgId,
            RepId repId,
            int mergeLinkId,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeLinkRealizationId(mergeLinkId, ALL_MERGE_CHANGE_TYPES),
                storageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            // A set, so a revision that appears in several rows is looked up once.
            HashSet<int> revIds = new HashSet<int>();

            foreach (RevisionMergeRow revMerge in revisionMerges)
            {
                revIds.Add(revMerge.SourceRevisionId);
                revIds.Add(revMerge.DestinationRevisionId);
            }

            // Revisions that come back as empty rows are absent from this map, and the loop below
            // skips any row it cannot resolve.
            Dictionary<int, int> itemIdByRevId = RevisionQuery.GetItemIdByRevId(
                orgId, repId, revIds, storageFiles, revisionIndexCache);

            List<MergeChange> result = new List<MergeChange>(revisionMerges.Count);
            for (int i = 0; i < revisionMerges.Count; i++)
            {
                RevisionMergeRow revMerge = revisionMerges[i];

                int itemId;

                // A source id of zero or less means the row has no source revision, so the item is
                // taken from the destination revision. The change is then built without a source
                // revision id. Example: source 0, destination 57 gives a MergeChange for the item
                // of revision 57.
                if (revMerge.SourceRevisionId <= 0)
                {
                    if (!itemIdByRevId.TryGetValue(revMerge.DestinationRevisionId, out itemId))
                        continue;

                    result.Add(new MergeChange((long)itemId, (MergeChangeType)revMerge.Type));

                    continue;
                }

                // Normal case: the item comes from the source revision, and the source revision id
                // is kept on the change.
                if (!itemIdByRevId.TryGetValue(revMerge.SourceRevisionId, out itemId))
                    continue;

                result.Add(new MergeChange(
                    (long)itemId,
                    (long)revMerge.SourceRevisionId,
                    (MergeChangeType)revMerge.Type));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the ids of the item's revision rows in the order RevisionReader yields them. An
        /// item with no rows gives an empty list.
        /// </summary>
        static List<int> GetRevisionIdsForItem(int itemId, IMemoryMappedStorageFile revisionsFile)
        {
            List<RevisionRow> revisionsForItem = RevisionReader.Read(
                new FindByRevisionItemId(itemId, false), revisionsFile);

            List<int> revIds = new List<int>(revisionsForItem.Count);
            foreach (RevisionRow revRow in revisionsForItem)
                revIds.Add(revRow.Id);

            return revIds;
        }

        /// <summary>
        /// Copies each surviving row field by field into a RevisionMergeData, keeping the order of
        /// the rows as read.
        /// </summary>
        static List<RevisionMergeData> BuildRevisionMergeDataList(
            uint orgId,
            RepId repId,
            List<RevisionMergeRow> revisionMerges,
            StorageFiles storageFiles)
        {
            HashSet<int> completedLinkRealizationIds = GetCompletedLinkRealizationIds(orgId, repId,
                revisionMerges, storageFiles);

            List<RevisionMergeData> result = new List<RevisionMergeData>(revisionMerges.Count);
            foreach (RevisionMergeRow revMerge in revisionMerges)
            {
                // The row is skipped when its link realization is not among the completed ones,
                // including when no link realization row with that id was found at all.
                if (!completedLinkRealizationIds.Contains(revMerge.LinkRealizationId))
                    continue;

                RevisionMergeData revMergeData = new RevisionMergeData();
                revMergeData.SourceRevisionId = revMerge.SourceRevisionId;
                revMergeData.DestinationRevisionId = revMerge.DestinationRevisionId;
                revMergeData.Type = revMerge.Type;
                revMergeData.DestinationChangesetId = revMerge.DestinationChangesetId;
                revMergeData.LinkRealizationId = revMerge.LinkRealizationId;
                result.Add(revMergeData);
            }
            return result;
        }

        /// <summary>
        /// Collects the distinct link realization ids of the rows and reads those link realization
        /// rows. FilterIncomplete is relied on to remove incomplete rows from the list in place,
        /// because its result is not assigned and the same list is read afterwards.
        /// </summary>
        static HashSet<int> GetCompletedLinkRealizationIds(
            uint orgId,
            RepId repId,
            List<RevisionMergeRow> revisionMerges,
            StorageFiles storageFiles)
        {
            HashSet<int> linkRealizationIds = new HashSet<int>();

            foreach (RevisionMergeRow revMerge in revisionMerges)
            {
                linkRealizationIds.Add(revMerge.LinkRealizationId);
            }

            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.Read(
                new FindByLinkRealizationIds(linkRealizationIds), storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            IncompleteLinkRealizationRowFilter.FilterIncomplete(orgId, repId, linkRealizations, storageFiles);

            var result = new HashSet<int>();
            foreach (LinkRealizationRow linkRealization in linkRealizations)
            {
                result.Add(linkRealization.Id);
            }
            return result;
        }

        /// <summary>
        /// Builds the distinct link realization ids in first-seen order, loads their info once, and
        /// pairs each row with it. Rows whose id has no loaded info are left out of the array.
        /// </summary>
        static RevisionMerge[] BuildRevisionMergeArray(
            uint orgId,
            RepId repId,
            List<RevisionMergeRow> revisionMerges,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> linkRealIds = new List<int>();
            foreach (RevisionMergeRow revMerge in revisionMerges)
            {
                if (linkRealIds.Contains(revMerge.LinkRealizationId))
                    continue;
                linkRealIds.Add(revMerge.LinkRealizationId);
            }
            
            Dictionary<int, MergeLinkRealizationInfo> linkRealIdToLinkRealization =
                GetIndexedMergeLinkRealizations(orgId, repId, linkRealIds, storageFiles, seidCache, blobIndexCache);

            List<RevisionMerge> resultingRevisionMerges = new List<RevisionMerge>(revisionMerges.Count);
            foreach (RevisionMergeRow revMerge in revisionMerges)
            {
                if (!linkRealIdToLinkRealization.TryGetValue(revMerge.LinkRealizationId, out MergeLinkRealizationInfo link))
                {
                    continue;
                }

                RevisionMerge resultingRevisionMerge = new RevisionMerge();
                resultingRevisionMerge.SrcRevId = revMerge.SourceRevisionId;
                resultingRevisionMerge.DstRevId = revMerge.DestinationRevisionId;
                resultingRevisionMerge.Type = (MergeChangeType)revMerge.Type;
                // Rows that share a link realization get the same MergeLinkRealizationInfo
                // instance from the dictionary.
                resultingRevisionMerge.Link = link;

                resultingRevisionMerges.Add(resultingRevisionMerge);
            }
            
            return resultingRevisionMerges.ToArray();
        }

        /// <summary>
        /// Indexes the loaded link realizations by Id, narrowed to int. Dictionary.Add throws
        /// ArgumentException if two returned entries share an Id.
        /// </summary>
        static Dictionary<int, MergeLinkRealizationInfo> GetIndexedMergeLinkRealizations(
            uint orgId,
            RepId repId,
            List<int> linkRealIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<MergeLinkRealizationInfo> linkRealizations = LinkQuery.GetMergeLinkRealizations(
                orgId, repId, linkRealIds, storageFiles, seidCache, blobIndexCache);

            Dictionary<int, MergeLinkRealizationInfo> result =
                new Dictionary<int, MergeLinkRealizationInfo>(linkRealizations.Count);

            foreach (MergeLinkRealizationInfo linkRealization in linkRealizations)
            {
                result.Add((int)linkRealization.Id, linkRealization);
            }

            return result;
        }
    }
}
