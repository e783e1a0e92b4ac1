/*
 * Collects every changeset reachable from the base changesets into one WalkedCache, following
 * parent links and, through a per-base queue, the sources of merges into each walked changeset.
 * The shared cache makes overlapping histories stop at the first changeset already seen.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Walker
{
    internal static class CommonChangesetsWalker
    {
        internal static WalkedCache GetCommonCsets(
            IList<long> commonCsets,
            ChangesetConnections changesets)
        {
            WalkedCache result = new WalkedCache();

            foreach (long commonCset in commonCsets)
            {
                WalkCommonChangesets(commonCset, result, changesets);
            }

            return result;
        }

        static void WalkCommonChangesets(
            long baseCset,
            WalkedCache result,
            ChangesetConnections changesets)
        {
            Queue<MergeLink> mergesToWalk = new Queue<MergeLink>();

            // The base's own parent chain is walked first; merge sources found on it are walked
            // from the queue until it is empty.
            WalkParents(baseCset, mergesToWalk, result, changesets);

            while (mergesToWalk.Count > 0)
            {
                MergeLink link = mergesToWalk.Dequeue();

                WalkParents(link.SrcCsetId, mergesToWalk, result, changesets);
            }
        }

        static void WalkParents(
            long cset,
            Queue<MergeLink> mergesToWalk,
            WalkedCache result,
            ChangesetConnections connections)
        {
            MergeChangeset currentCset = connections.GetChangeset(cset);
            while (currentCset != null)
            {
                // Id 0 ends the chain, as does a parent missing from the connections; neither is
                // reported here.
                if (currentCset.CsetId == 0)
                    break;

                if (result.IsAlreadyWalked(currentCset.CsetId))
                    break;

                result.Add(currentCset.CsetId);

                if (connections.IsMergeDestination(currentCset.CsetId))
                {
                    foreach (MergeLink link in connections.GetMergesByDstCsetId(
                        currentCset.CsetId))
                    {
                        mergesToWalk.Enqueue(link);
                    }
                }

                currentCset = connections.GetChangeset(currentCset.ParentId);
            }
        }
    }
}
