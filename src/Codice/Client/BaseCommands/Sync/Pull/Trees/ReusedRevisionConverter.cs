/*
 * Visits every node of a change tree breadth-first and converts added nodes whose checkin data
 * reuses an existing Plastic revision. If the reused item is already loaded, the node becomes a
 * normal add, and its path is mapped to the reused revision id in the returned dictionary.
 * Otherwise it becomes a copy of that revision. Returns null for a null tree.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class ReusedRevisionConverter
    {
        internal static Dictionary<string, long> ConvertAddedReusedRevisions(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker)
        {
            if (chgTree == null)
                return null;

            Dictionary<string, long> existingRelationBetweenPathAndRevId = new Dictionary<string, long>();
            Queue<TreeChangedNode> pending = new Queue<TreeChangedNode>();

            pending.Enqueue(chgTree);
            while (pending.Count > 0)
            {
                TreeChangedNode node = pending.Dequeue();

                // Children are enqueued before the Added filter, so descendants of non-added nodes
                // are still visited.
                if (node.HasChildren)
                {
                    foreach (TreeChangedNode child in node.Children)
                    {
                        pending.Enqueue(child);
                    }
                }

                if (!node.Added)
                    continue;

                GitPullerReusedRevisionCheckinData reusedRevisionData =
                    node.CheckinData as GitPullerReusedRevisionCheckinData;

                if (reusedRevisionData == null)
                    continue;

                if (loadedItemsChecker.IsItemAlreadyLoaded(reusedRevisionData.ReusedRevision))
                {
                    // Dictionary.Add throws if two nodes report the same cm path.
                    existingRelationBetweenPathAndRevId.Add(
                        node.GetCmPath(),
                        reusedRevisionData.ReusedRevision.Id);

                    nodeConverter.ConvertReusedRevisionAddedToNormalAdd(node);
                    continue;
                }

                // The copy conversion marks the item as loaded, so a later node in this walk that
                // reuses the same item becomes a normal add instead.
                nodeConverter.ConvertReusedRevisionAddedToCopied(node);
            }

            return existingRelationBetweenPathAndRevId;
        }
    }
}
