/*
 * Loads every revision of one item in one repository, keyed by revision id, and a map from each
 * revision to the revisions merged into it, then packs both into a RevisionAncestorsDataProvider.
 * BuildRevisions must run first, because BuildMergeSources uses its map to drop merges whose
 * destination is not a known revision of the item in the expected changeset. The time taken by
 * both queries is written to the "Annotate" debug log.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Annotate;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    static class RevisionAncestorsDataProviderBuilder
    {
        internal static RevisionAncestorsDataProvider Build(
            RepId repId,
            long itemId)
        {
            // TickCount is in milliseconds, so the difference logged below is the duration of both
            // queries.
            long preTime = Environment.TickCount;

            CmAssert.CheckForNullParams(repId, itemId);

            Dictionary<long, RevisionInfo> revs = BuildRevisions(repId, itemId);
            Dictionary<long, List<long>> mergeSources = BuildMergeSources(repId, itemId, revs);

            mAnnotateLog.DebugFormat("Annotate: Time retrieving annotate info of item id {0} on the rep {1}: {2} ms",
                itemId, repId, Environment.TickCount - preTime);

            return new RevisionAncestorsDataProvider(
                revs, mergeSources);
        }

        internal static Dictionary<long, RevisionInfo> BuildRevisions(
            RepId repId,
            long itemId)
        {
            Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>();

            System.Collections.IList revsInfo =
                DataQueryFactory.Get().GetItemRevisionInfos(
                    repId,
                    itemId);

            // A null result from the query yields an empty map rather than null.
            if (revsInfo == null)
                return result;

            foreach (RevisionInfo rev in revsInfo)
                result.Add(rev.Id, rev);

            return result;
        }

        static Dictionary<long, List<long>> BuildMergeSources(
            RepId repId,
            long itemId,
            Dictionary<long, RevisionInfo> revs)
        {
            Dictionary<long, List<long>> result = new Dictionary<long, List<long>>();

            IList<RevisionMergeData> revisionMerges = DataQueryFactory.Get()
                .GetRevisionMergeDatas(repId, itemId, ObjectType.Item, MergeChangeType.Merged);

            foreach (RevisionMergeData revMerge in revisionMerges)
            {
                if (!IsValidMerge(revMerge, revs))
                    continue;

                List<long> sources;
                // Sources are grouped by destination with no deduplication, so a repeated merge
                // row adds the same source twice.
                if (!result.TryGetValue(revMerge.DestinationRevisionId, out sources))
                {
                    sources = new List<long>();
                    result.Add(revMerge.DestinationRevisionId, sources);
                }

                sources.Add(revMerge.SourceRevisionId);
            }

            // Example: merges 5→9 and 7→9, with revision 9 present and its changeset matching both
            // rows, give {9: [5, 7]}. The sources do not have to appear in revs.
            return result;
        }

        static bool IsValidMerge(
            RevisionMergeData revMerge,
            Dictionary<long, RevisionInfo> revs)
        {
            // A self-merge would make a revision its own ancestor.
            if (revMerge.SourceRevisionId == revMerge.DestinationRevisionId)
                return false;

            RevisionInfo destRevInfo;
            if (!revs.TryGetValue(revMerge.DestinationRevisionId, out destRevInfo))
                return false;

            // The merge is kept only when the destination revision's own changeset is the one the
            // merge row names. A row for revision 9 in changeset 31 is dropped if revision 9
            // belongs to changeset 30.
            return destRevInfo.Changeset == revMerge.DestinationChangesetId;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
