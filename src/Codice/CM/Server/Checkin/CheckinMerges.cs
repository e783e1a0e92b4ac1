/*
 * Records the merge links of a new changeset and the per-revision merge records that back them.
 * CreateMergeLinks returns the link ids. CreateRevisionMerges takes those ids, in the same order
 * as the pending links, and pairs each merge change with its link. It resolves the change's
 * destination revision in the new revisions or the result tree, then saves all records in a single
 * block store call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    internal static class CheckinMerges
    {
        internal static long[] CreateMergeLinks(
            RepId repId, long csetObjId, PendingMergeLink[] pendingMergeLinks, DateTime timestamp)
        {
            return MergeLinkPusher.CreateMergeLinks(
                repId, csetObjId, pendingMergeLinks, timestamp);
        }

        internal static void CreateRevisionMerges(
            RepId repId, long changesetId, PendingMergeLink[] pendingMergeLinks, long[] linkIds,
            List<RevisionInfo> newRevs, TreeNode resultTree)
        {
            // Every record is built before the single save, so a change whose destination cannot
            // be resolved is left out and the rest are still stored.
            List<RevisionMergeData> mergesToCreate = BuildRevisionMerges(
                changesetId, pendingMergeLinks, linkIds, newRevs, resultTree);

            DataStoreFactory.GetBlockStore().SaveRevisionMerges(repId, mergesToCreate);
        }

        static List<RevisionMergeData> BuildRevisionMerges(
            long changesetId, PendingMergeLink[] pendingMergeLinks, long[] linkIds,
            List<RevisionInfo> newRevs, TreeNode resultTree)
        {
            List<RevisionMergeData> result = new List<RevisionMergeData>();

            CheckinMergesDstRevisionFinder dstRevResolver = new CheckinMergesDstRevisionFinder(
                newRevs, resultTree);

            // Index i ties each pending link to linkIds[i], so linkIds must be in the same order
            // as pendingMergeLinks and at least as long.
            for (int i = 0; i < pendingMergeLinks.Length; ++i)
            {
                if (!pendingMergeLinks[i].HasRevisionMerges)
                {
                    continue;
                }

                // The deleted item set is built per link, so a delete in one link does not
                // suppress changes in another link.
                HashSet<object> mergeDeletedItems = GetMergeDeletedItems(
                    pendingMergeLinks[i].RevisionMerges);

                foreach (MergeChange mergeChg in pendingMergeLinks[i].RevisionMerges)
                {
                    if (!IsRevisionMergeNeeded(mergeChg, mergeDeletedItems))
                    {
                        continue;
                    }

                    RevisionMergeData revMergeData = new RevisionMergeData();

                    revMergeData.SourceRevisionId = mergeChg.SourceRevisionId;

                    // If no destination revision is found, the change is skipped rather than saved
                    // with a bad id. The finder reports the failure.
                    if (!dstRevResolver.TryGetDestinationRevisionId(
                        mergeChg, out revMergeData.DestinationRevisionId))
                    {
                        continue;
                    }

                    revMergeData.DestinationChangesetId = changesetId;
                    revMergeData.Type = (short)mergeChg.Type;
                    // Each record points to the stored link it belongs to, through the id returned
                    // for that same index.
                    revMergeData.LinkRealizationId = linkIds[i];
                    result.Add(revMergeData);
                }
            }

            return result;
        }

        static HashSet<object> GetMergeDeletedItems(MergeChange[] revisionMerges)
        {
            HashSet<object> result = new HashSet<object>();

            foreach (MergeChange pendingRevisionMerge in revisionMerges)
            {
                if (pendingRevisionMerge.Type != MergeChangeType.Deleted)
                {
                    continue;
                }

                result.Add(pendingRevisionMerge.Item);
            }

            return result;
        }

        static bool IsRevisionMergeNeeded(
            MergeChange pendingRevisionMerge, HashSet<object> mergeDeletedItems)
        {
            if (pendingRevisionMerge.Type == MergeChangeType.Deleted)
            {
                return true;
            }

            // A non-delete change on an item that the same link also deletes is dropped, so only
            // the delete is recorded. Example: Deleted and Changed on item 7 in one link give a
            // single Deleted record. Items are compared with object equality, so boxed ids match
            // by value.
            return !mergeDeletedItems.Contains(pendingRevisionMerge.Item);
        }
    }
}
