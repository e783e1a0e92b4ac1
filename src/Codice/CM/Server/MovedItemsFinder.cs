/*
 * Collects the item ids of nodes in a change tree that are marked as move destinations, visiting
 * the nodes breadth-first from the root.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    internal static class MovedItemsFinder
    {
        internal static IList<long> FindMovedItemIds(ChangedNode chgTree)
        {
            List<long> movedItemIds = new List<long>();

            // A null tree yields an empty list, not null.
            if (chgTree == null)
                return movedItemIds;

            Queue<ChangedNode> nodesQueue = new Queue<ChangedNode>();
            nodesQueue.Enqueue(chgTree);

            while (nodesQueue.Count > 0)
            {
                ChangedNode node = nodesQueue.Dequeue();

                // Move-destination nodes without RevInfo are skipped, and the ids are not
                // deduplicated.
                if (node.MovedDst && node.RevInfo != null)
                    movedItemIds.Add(node.RevInfo.ItemId);

                if (node.HasChildren)
                {
                    foreach (ChangedNode child in node.Children)
                    {
                        nodesQueue.Enqueue(child);
                    }
                }
            }

            return movedItemIds;
        }
    }
}
