/*
 * Builds the data provider for a changeset-differences annotate. It holds all revisions of the
 * item, but merge sources only for the revision being annotated, and only when that revision
 * belongs to the given changeset. Every other revision reports no merge sources, so ancestor
 * lookups for it see only its parent.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Annotate;
using Codice.LogWrapper;

namespace Codice.CM.Server.Annotate
{
    internal static class ChangesetDifferencesAnnotateDataProviderBuilder
    {
        internal static RevisionAncestorsDataProvider Build(
            RepId repId, long csetId, long itemId, long revId)
        {
            long startTicks = Environment.TickCount;

            CmAssert.CheckForNullParams(repId, csetId, revId);

            Dictionary<long, RevisionInfo> revInfos =
                RevisionAncestorsDataProviderBuilder.BuildRevisions(repId, itemId);

            Dictionary<long, List<long>> merges =
                BuildMergeSources(repId, csetId, revId, revInfos);

            mAnnotateLog.DebugFormat("Annotate: Time retrieving annotate info of rev id {0} on the rep {1}: {2} ms",
                revId, repId, Environment.TickCount - startTicks);

            return new RevisionAncestorsDataProvider(revInfos, merges);
        }

        static Dictionary<long, List<long>> BuildMergeSources(RepId repId, long csetId,
            long revId, Dictionary<long, RevisionInfo> revs)
        {
            Dictionary<long, List<long>> mergeSourcesByRevId = new Dictionary<long, List<long>>();

            RevisionInfo revInfo;

            // An unknown revision, or one from another changeset, gets no merge data; the returned
            // map is then empty, never null.
            if (!revs.TryGetValue(revId, out revInfo))
                return mergeSourcesByRevId;

            if (revInfo.Changeset != csetId)
                return mergeSourcesByRevId;

            IList<RevisionMergeData> allMerges = DataQueryFactory.Get().GetRevisionMergeDatas(
                repId, csetId, ObjectType.ChangeSet, MergeChangeType.Merged);

            foreach (RevisionMergeData merge in allMerges)
            {
                // The query returns every Merged link in the changeset, and only those landing on
                // revId are kept. Example: links 5→9, 9→9 and 7→3 with revId 9 give {9: [5]}.
                if (merge.DestinationRevisionId != revId)
                    continue;

                // Self-merges are dropped here as well as in RevisionAncestorsCalculator.
                if (merge.SourceRevisionId == merge.DestinationRevisionId)
                    continue;

                List<long> mergeSources;

                // The list is created on first use, so revId becomes a key only when it has at
                // least one source.
                if (!mergeSourcesByRevId.TryGetValue(merge.DestinationRevisionId, out mergeSources))
                {
                    mergeSources = new List<long>();
                    mergeSourcesByRevId.Add(merge.DestinationRevisionId, mergeSources);
                }

                mergeSources.Add(merge.SourceRevisionId);
            }

            return mergeSourcesByRevId;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");
    }
}
