/*
 * Finds the changesets to sync: everything reachable backwards from the heads through parent and
 * merge-source links that is not already reachable from the base changesets. Base changesets are
 * first marked in a WalkedCache, which the head walk then also uses as its visited set, so each
 * changeset is walked once. Merge sources are queued and walked after the heads. Changesets whose
 * parent is not in the connections are either an error or, if skipping is allowed, removed with
 * their descendants and recorded as ignored, which also hides their merge links from the
 * WalkResult.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Walker
{
    public static class ChangesetWalker
    {
        public class WalkResult
        {
            public List<long> ChangesetIds;
            public List<MergeLink> Merges;
        }

        /// <summary>
        /// Returns only changeset ids; the options start with no already-mapped ids and skipping
        /// follows bSkipMissingCsets.
        /// </summary>
        public static IList<long> Find(
            IList allCsets,
            IList merges,
            IList<long> baseCsets,
            IList<long> heads,
            bool bSkipMissingCsets)
        {
            ChangesetConnections connections = ChangesetConnections.Build(
                allCsets, merges);

            ChangesetWalkOptions options = new ChangesetWalkOptions();
            options.AlreadyMappedCsetIds = new List<long>();
            options.SkipUnlinkedCsets = bSkipMissingCsets;

            return Find(
                baseCsets, heads, options, connections);
        }

        public static WalkResult Find(
            IList allCsets,
            IList merges,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options)
        {
            ChangesetConnections connections = ChangesetConnections.Build(
                allCsets, merges);

            WalkResult walkResult = new WalkResult();
            walkResult.ChangesetIds = Find(
                baseCsets, heads, options, connections);

            // Must run after Find, because Find registers ignored changesets whose merge links are
            // filtered out here.
            walkResult.Merges = connections.GetMergeLinksForChangesets(walkResult.ChangesetIds);

            return walkResult;
        }

        /// <summary>
        /// True when some head is not a base; e.g. bases {10,12} and heads {12,15} give true
        /// because of 15.
        /// </summary>
        internal static bool AreThereNewHeads(IList<long> baseCsets, IList<long> heads)
        {
            foreach (long csetId in heads)
            {
                if (!baseCsets.Contains(csetId))
                    return true;
            }

            return false;
        }

        static List<long> Find(
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options,
            ChangesetConnections connections)
        {
            List<long> result = new List<long>();

            // When every head is already a base, nothing is new and the walk is skipped.
            if (!AreThereNewHeads(baseCsets, heads))
                return result;

            // This list is only used to choose which warning is logged for an unlinked changeset.
            List<long> ipmToSkip = NewMergePathsFilter.Filter(
                options.AlreadyMappedCsetIds, connections);

            WalkedCache commonCsets = CommonChangesetsWalker.GetCommonCsets(
                baseCsets, connections);

            WalkedChangesets walkedChangesets = new WalkedChangesets(
                options.ForcedBranchIds);

            foreach (long headId in heads)
            {
                WalkParents(
                    headId, walkedChangesets, commonCsets, connections);
            }

            // Walking a merge source can enqueue more merges, so the loop runs until no merge is
            // left; RegisterChild records the source-to-destination edge before walking.
            while (walkedChangesets.PendinMergesToWalk.Count > 0)
            {
                MergeLink link = walkedChangesets.PendinMergesToWalk.Dequeue();

                walkedChangesets.RegisterChild(link.SrcCsetId, link.DstCsetId);

                WalkParents(
                    link.SrcCsetId, walkedChangesets, commonCsets, connections);
            }

            if (walkedChangesets.UnlinkedChangesets.Count == 0)
                return walkedChangesets.Changesets;

            // Without skipping, any changeset with an unknown parent aborts the whole walk with
            // the list of such changesets.
            if (!options.SkipUnlinkedCsets)
                throw new CmException("SYNC_MISSING_PARENT_CHANGESET",
                    WalkedChangesets.GetChangesetListString(walkedChangesets.UnlinkedChangesets));

            foreach (long startCset in walkedChangesets.UnlinkedChangesets)
            {
                List<long> excludedCsets = walkedChangesets.RemoveUnlinkedPaths(
                    startCset);

                // Registering start and removed descendants keeps their merge links out of later
                // GetMergeLinksForChangesets results.
                connections.RegisterIgnoredChangesets(startCset, excludedCsets);

                long parentId = connections.GetChangeset(startCset).ParentId;
                string logMsg = string.Empty;
                // A parent in ipmToSkip gets the merge-mapping message; any other parent is
                // reported as not replicated.
                if (ipmToSkip.Contains(parentId))
                    logMsg = GetIgnoredByMergeMessage(startCset, parentId);
                else
                    logMsg = GetIgnoredByMissingReplicaMessage(startCset);

                mLog.WarnFormat(logMsg);

                if (excludedCsets.Count > 0)
                    mLog.WarnFormat(GetIgnoredChildrenMessage(excludedCsets));
            }

            return walkedChangesets.Changesets;
        }

        static void WalkParents(
            long cset,
            WalkedChangesets walkedChangesets,
            WalkedCache commonCsets,
            ChangesetConnections connections)
        {
            // A changeset id absent from the connections is skipped without being recorded.
            MergeChangeset currentCset = connections.GetChangeset(cset);
            while (currentCset != null)
            {
                // Stops on changesets reachable from the bases or already walked from another head
                // or merge, since the same cache holds both.
                if (commonCsets.IsAlreadyWalked(currentCset.CsetId))
                    return;

                if (currentCset.CsetId == 0)
                    return;

                commonCsets.Add(currentCset.CsetId);
                walkedChangesets.Add(currentCset);

                if (connections.IsMergeDestination(currentCset.CsetId))
                {
                    foreach (MergeLink link in connections.GetMergesByDstCsetId(
                        currentCset.CsetId))
                    {
                        walkedChangesets.PendinMergesToWalk.Enqueue(link);
                    }
                }

                MergeChangeset parentCset = connections.GetChangeset(
                    currentCset.ParentId);

                // A parent that is not in the connections makes the changeset unlinked and ends
                // this chain.
                if (parentCset == null)
                {
                    walkedChangesets.RegisterUnlinkedChangeset(currentCset);
                    return;
                }

                currentCset = parentCset;
            }
        }

        static string GetIgnoredByMissingReplicaMessage(long startCset)
        {
            return string.Format("The parent of the cs:{0} " +
                "is not replicated, so the changeset will be ignored. " +
                "Please, replicate the missing parent to fix this issue.", startCset);
        }

        static string GetIgnoredByMergeMessage(long cset, long parent)
        {
            // The arguments are (parent, cset), so {0} is the ignored parent and {1} its child.
            return string.Format("The cs:{0} was ignored (new merge link after mapping - " +
                "review previous log entries for more info), " +
                "so its child cs:{1} will be ignored too.", parent, cset);
        }

        static string GetIgnoredChildrenMessage(List<long> children)
        {
            return string.Format("All its children changesets " +
                "(or merge destinations) will be recursively ignored too: {0}",
                WalkedChangesets.GetChangesetListString(children));
        }

        static readonly ILog mLog = LogManager.GetLogger("Git");
    }
}
