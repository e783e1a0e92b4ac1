/*
 * Works out which revisions in a checkin's changed tree were copied or moved from nodes already
 * present in the result tree, and indexes those result-tree nodes by revision id for the cloud
 * partial tree builder. Build walks the changed tree breadth-first. On the first copied or moved
 * node it indexes the result tree by revision id. On the first moved node that index hits, it also
 * gathers every revision id loaded in the parent tree. A copied node counts whenever its revision
 * is in the result index. A moved node counts only if its revision is also absent from the parent
 * tree. The finished map is then only read through IsCopied and GetCopied.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Cloud;
using System.Collections.Generic;

namespace Codice.CM.Server.Checkin.Cloud
{
    /// <summary>
    /// Holds a fixed map from revision id to the result-tree node that a copied or moved revision
    /// starts from.
    /// </summary>
    public class CheckinCloudCopiedCalculator : CloudPartialTreeBuilder.ICopiedCalculator
    {
        /// <summary>
        /// Private, so Build is the only way to get an instance and the map is always produced by
        /// IndexCopieds.
        /// </summary>
        CheckinCloudCopiedCalculator(
            Dictionary<long, TreeNode> copieds)
        {
            mCopieds = copieds;
        }

        /// <summary>
        /// Does all the tree walking up front, so later IsCopied and GetCopied calls are plain
        /// dictionary lookups.
        /// </summary>
        public static CheckinCloudCopiedCalculator Build (
            ChangedNode changedTree,
            TreeNode resultTree,
            TreeNode parentTree,
            long resultCset)
        {
            return new CheckinCloudCopiedCalculator(
                IndexCopieds(
                    changedTree,
                    resultTree,
                    parentTree,
                    resultCset));
        }

        public bool IsCopied(long revId)
        {
            return mCopieds.ContainsKey(revId);
        }

        /// <summary>
        /// Looks up by the child's FileRevisionId; the dictionary indexer throws
        /// KeyNotFoundException for an unknown id, so callers should check IsCopied with the same
        /// id first.
        /// </summary>
        public TreeNode GetCopied(ChildItem childItem)
        {
            return mCopieds[childItem.FileRevisionId];
        }

        private static Dictionary<long, TreeNode> IndexCopieds(
            ChangedNode changedTree,
            TreeNode resultTree,
            TreeNode parentTree,
            long resultCset)
        {
            Dictionary<long, TreeNode> copieds = new Dictionary<long, TreeNode>();

            // A null changed tree yields an empty map, so IsCopied is false for every revision.
            if (changedTree == null)
            {
                return copieds;
            }

            // Both lookups stay null until a copied or moved node needs them, so a checkin with
            // neither never walks the result or parent tree.
            Dictionary<long, TreeNode> initialNodesOnResult = null;
            Dictionary<long, object> loadedRevisionsOnParent = null;

            Queue<ChangedNode> nodesToProcess = new Queue<ChangedNode>();
            nodesToProcess.Enqueue(changedTree);

            while (nodesToProcess.Count > 0)
            {
                ChangedNode current = nodesToProcess.Dequeue();

                // empty directories don't have a revision yet
                if (current.RevInfo == null)
                    continue;

                if (current.Copied)
                {
                    if (initialNodesOnResult == null)
                    {
                        initialNodesOnResult = GetReferencedNodesOnResultByRevId(resultTree, resultCset);
                    }

                    TreeNode initialNode;
                    if (initialNodesOnResult.TryGetValue(current.RevInfo.Id, out initialNode))
                    {
                        copieds[current.RevInfo.Id] = initialNode;
                    }
                }

                // Example: revision 42 is moved and the result tree holds it from an older
                // changeset; it is indexed only if the parent tree has no revision 42. A node that
                // is both copied and moved gets the same result node from either branch.
                if (current.Moved)
                {
                    if (initialNodesOnResult == null)
                    {
                        initialNodesOnResult = GetReferencedNodesOnResultByRevId(resultTree, resultCset);
                    }

                    TreeNode initialNode;
                    if (initialNodesOnResult.TryGetValue(current.RevInfo.Id, out initialNode))
                    {
                        if (loadedRevisionsOnParent == null)
                        {
                            loadedRevisionsOnParent = GetLoadedRevisionsOnParent(parentTree);
                        }

                        if (!loadedRevisionsOnParent.ContainsKey(current.RevInfo.Id))
                        {
                            copieds[current.RevInfo.Id] = initialNode;
                        }
                    }
                }

                // Nodes with no RevInfo were skipped above before this point, so their children
                // are never queued or visited.
                if (!current.HasChildren)
                    continue;

                foreach (ChangedNode child in current.Children)
                {
                    nodesToProcess.Enqueue(child);
                }
            }

            return copieds;
        }

        /// <summary>
        /// Breadth-first walk of the result tree that maps revision id to node; as in the other
        /// walks, a node without RevInfo is skipped together with its whole subtree.
        /// </summary>
        private static Dictionary<long, TreeNode> GetReferencedNodesOnResultByRevId(
            TreeNode resultTree,
            long resultCset)
        {
            Dictionary<long, TreeNode> initialNodidic = new Dictionary<long, TreeNode>();

            Queue<TreeNode> nodesToProcess = new Queue<TreeNode>();
            nodesToProcess.Enqueue(resultTree);

            while (nodesToProcess.Count > 0)
            {
                TreeNode current = nodesToProcess.Dequeue();

                // empty directories don't have a revision yet
                if (current.RevInfo == null)
                    continue;

                // Revisions stamped with resultCset are left out, so only revisions that come from
                // other changesets can be returned as initial nodes.
                if (current.RevInfo.Changeset != resultCset)
                {
                    // NOTE: this access by revision can return
                    // the wrong pair if the directory has 2 distinct revisions loaded from different
                    // changesets with the same node id. Since it doesn't matter much for the light
                    // it's ok.
                    initialNodidic[current.RevInfo.Id] = current;
                }

                if (!current.HasChildren)
                    continue;

                foreach (TreeNode child in current.Children)
                {
                    nodesToProcess.Enqueue(child);
                }
            }
            return initialNodidic;
        }

        /// <summary>
        /// Collects every revision id reachable in the parent tree; the dictionary is used as a
        /// set, so every value is null and only the keys matter.
        /// </summary>
        private static Dictionary<long, object> GetLoadedRevisionsOnParent(
            TreeNode parentTree)
        {
            Dictionary<long, object> nodeIds = new Dictionary<long, object>();

            Queue<TreeNode> nodesToProcess = new Queue<TreeNode>();
            nodesToProcess.Enqueue(parentTree);

            while (nodesToProcess.Count > 0)
            {
                TreeNode current = nodesToProcess.Dequeue();

                // empty directories don't have a revision yet
                if (current.RevInfo == null)
                    continue;

                nodeIds[current.RevInfo.Id] = null;

                if (!current.HasChildren)
                    continue;

                foreach (TreeNode child in current.Children)
                {
                    nodesToProcess.Enqueue(child);
                }
            }
            return nodeIds;
        }

        /// <summary>
        /// Filled once in the constructor and only read after that.
        /// </summary>
        Dictionary<long, TreeNode> mCopieds;
    }
}
