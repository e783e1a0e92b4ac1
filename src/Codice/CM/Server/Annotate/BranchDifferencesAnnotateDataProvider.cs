/*
 * Supplies revision and merge data for the branch-differences annotate walk. It also answers
 * whether a revision was the source of a Replaced merge, and whether a revision is recent enough
 * to matter. Build creates the instance and calls Initialize. Initialize loads the item's
 * revisions, then the Replaced merge sources, then the branch's timestamp, and stops early when a
 * step finds nothing.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Server.Annotate;
using Codice.LogWrapper;
using Codice.CM.Data;

namespace Codice.CM.Server.Annotate
{
    internal class BranchDifferencesAnnotateDataProvider :
        BranchDifferencesAnnotateGraphBuilder.IDataProvider
    {
        internal static BranchDifferencesAnnotateDataProvider Build(
            RepId repId,
            long itemId,
            long brId)
        {
            long startTicks = Environment.TickCount;

            CmAssert.CheckForNullParams(repId, itemId);

            BranchDifferencesAnnotateDataProvider result = new BranchDifferencesAnnotateDataProvider();

            result.Initialize(repId, itemId, brId);

            mAnnotateLog.DebugFormat("Branch differences Annotate: {0} ms retrieving data for " +
                "rep:{1} br:{2} item:{3}",
                Environment.TickCount - startTicks, repId, brId, itemId);

            return result;
        }

        public RevisionInfo GetRevision(long revId)
        {
            return mAncestorsProvider.GetRevision(revId);
        }

        public List<long> GetMergeSources(long revId)
        {
            return mAncestorsProvider.GetMergeSources(revId);
        }

        public bool IsReplacedRevision(long revId)
        {
            return mReplaced.ContainsKey(revId);
        }

        public bool IsReplacedAncestorNeeded(RevisionInfo rev)
        {
            // Only revisions stamped at or after the branch's UtcTimeStamp count; one stamped
            // earlier is pruned by the walk without being expanded.
            return rev.UtcTimeStamp >= mMinRelevantUtcDate;
        }

        BranchDifferencesAnnotateDataProvider()
        {
        }

        void Initialize(RepId repId, long itemId, long brId)
        {
            mAncestorsProvider = RevisionAncestorsDataProviderBuilder.Build(repId, itemId);

            // With no revisions or no Replaced merges, the later steps are skipped and
            // mMinRelevantUtcDate keeps its default. The graph builder only asks
            // IsReplacedAncestorNeeded after IsReplacedRevision returned true, which cannot happen
            // with an empty mReplaced.
            if (mAncestorsProvider.NumRevisions == 0)
                return;

            InitializeReplacedInfo(repId, itemId);

            if (mReplaced.Count == 0)
                return;

            InitalizeMinRelevantDate(repId, brId);
        }

        void InitializeReplacedInfo(RepId repId, long itemId)
        {
            RevisionMerge[] allMerges = DataQueryFactory.Get().GetRevisionMerges(
                repId, itemId, ObjectType.Item, MergeChangeType.Replaced);

            foreach (RevisionMerge replacedMerge in allMerges)
            {
                // The dictionary is used as a set where only the keys matter; indexer assignment
                // makes a repeated source revision overwrite its entry instead of throwing.
                mReplaced[replacedMerge.SrcRevId] = null;
            }
        }

        void InitalizeMinRelevantDate(RepId repId, long brId)
        {
            BranchInfo brInfo = DataQueryFactory.Get().GetBranchInfo(repId, brId);

            if (brInfo == null)
            {
                // A missing branch is an error rather than a default date, because the date
                // decides which replaced ancestry is kept.
                throw new CmException(
                    "BR_NOT_FOUND",
                    new Object[] {
                        brId,
                    });
            }

            mMinRelevantUtcDate = brInfo.UtcTimeStamp;
        }

        static readonly ILog mAnnotateLog = LogManager.GetLogger("Annotate");

        Dictionary<long, object> mReplaced = new Dictionary<long, object>();

        RevisionAncestorsDataProvider mAncestorsProvider;
        DateTime mMinRelevantUtcDate;
    }
}
