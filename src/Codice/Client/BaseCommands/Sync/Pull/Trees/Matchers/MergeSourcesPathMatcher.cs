/*
 * Walks a change tree breadth-first alongside the trees of its merge sources, pairing each change
 * node with the merge-source nodes found at the same path with a compatible type. It then rewrites
 * changes so they reference existing Plastic revisions. A changed file becomes replaced when a
 * merge source has the same item id and the same Git revision. An added xlink that points to the
 * same repository becomes a copied xlink. Any other added item becomes copied from a merge-source
 * revision that is not yet loaded. Children are queued only when some merge source has a matching
 * child, so the walk stops under paths the merge sources lack.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MergeSourcesPathMatcher
    {
        internal static void MatchMergeSourcesByPath(
            TreeChangedNode chgTree, IList<TreeNode> mergesSourceTrees,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker,
            GitSameRevisionChecker sameRevisionChecker,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            // The root change node starts paired with the full list of merge-source roots.
            MergeSourcePendingChg pending = new MergeSourcePendingChg(
                chgTree, mergesSourceTrees);

            Queue<MergeSourcePendingChg> pendings =
                new Queue<MergeSourcePendingChg>();

            pendings.Enqueue(pending);

            while (pendings.Count > 0)
            {
                MergeSourcePendingChg currentPending = pendings.Dequeue();

                ProcessChangeMergeSources(
                    currentPending, nodeConverter,
                    loadedItemsChecker, sameRevisionChecker,
                    gitRevisionByChgNode);

                // Children are enqueued even when ProcessChangeMergeSources skipped the current
                // node.
                EnqueueMergeSourcesChildren(currentPending, pendings);
            }
        }

        /// <summary>
        /// One unit of pending work: a change node together with the merge-source nodes found at
        /// its path.
        /// </summary>
        class MergeSourcePendingChg
        {
            internal TreeChangedNode ChgNode;
            internal IList<TreeNode> MergeSources;

            internal MergeSourcePendingChg(
                TreeChangedNode chg, IList<TreeNode> mergeSources)
            {
                ChgNode = chg;
                MergeSources = mergeSources;
            }
        }

        static void ProcessChangeMergeSources(
            MergeSourcePendingChg pending,
            PlasticNodeConverter nodeConverter,
            PlasticLoadedItemsChecker loadedItemsChecker,
            GitSameRevisionChecker sameRevisionChecker,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            // Only normal and added nodes are converted; moved, deleted and other kinds are left
            // as they are.
            if (!pending.ChgNode.Normal &&
                !pending.ChgNode.Added)
                return;

            string changedGitRevision;

            if (pending.ChgNode.Normal)
            {
                // Directories and xlinks under a normal change have no file revision to replace.
                if (pending.ChgNode.IsDirectory() ||
                    pending.ChgNode.Xlinked)
                    return;

                // Without a recorded Git revision there is nothing to compare against, so the
                // change is left unchanged.
                if (!gitRevisionByChgNode.TryGetValue(
                        pending.ChgNode, out changedGitRevision))
                    return;

                TreeNode mergeNode = GetNodeForChanged(
                    pending.MergeSources, pending.ChgNode, changedGitRevision,
                    sameRevisionChecker);

                if (mergeNode == null)
                    return;

                nodeConverter.ConvertChangedToReplaced(
                    pending.ChgNode, mergeNode.RevInfo);
                return;
            }

            if (pending.ChgNode.Xlinked)
            {
                XlinkTreeNode mergeNodeXlink = GetNodeForAddedXlink(
                    pending.MergeSources, pending.ChgNode);

                if (mergeNodeXlink == null)
                    return;

                nodeConverter.ConvertAddedXlinkToCopiedXlink(
                    pending.ChgNode, mergeNodeXlink.Xlink);
                return;
            }

            // An added node with no recorded Git revision still goes on with null; IsSameRevision
            // then fails for every candidate, so the first unloaded merge source is chosen.
            if (!gitRevisionByChgNode.TryGetValue(
                    pending.ChgNode, out changedGitRevision))
            {
                changedGitRevision = null;
            }

            TreeNode mergeNodeAdded = GetNodeForAdded(
                pending.MergeSources, pending.ChgNode,
                changedGitRevision,
                loadedItemsChecker, sameRevisionChecker);

            if (mergeNodeAdded == null)
                return;

            nodeConverter.ConvertAddedToCopied(
                pending.ChgNode, changedGitRevision, mergeNodeAdded.RevInfo);

            // The node's revision info is recorded after conversion so that later calls to
            // GetNodeForAdded skip merge-source nodes with that item id.
            loadedItemsChecker.AddLoadedItem(pending.ChgNode.RevInfo);
        }

        static void EnqueueMergeSourcesChildren(
            MergeSourcePendingChg pending, Queue<MergeSourcePendingChg> pendings)
        {
            if (!pending.ChgNode.HasChildren)
                return;

            foreach (TreeChangedNode chgChild in pending.ChgNode.Children)
            {
                // Deleted and moved-source children are not descended into;
                // GetMergeSourcesForChild repeats these same checks.
                if (chgChild.Deleted)
                    continue;

                if (chgChild.MovedSrc)
                    continue;

                IList<TreeNode> mergesSourcesForChild = GetMergeSourcesForChild(
                    pending.MergeSources, chgChild);

                if (mergesSourcesForChild == null)
                    continue;

                pendings.Enqueue(new MergeSourcePendingChg(
                    chgChild, mergesSourcesForChild));
            }
        }

        static IList<TreeNode> GetMergeSourcesForChild(
            IList<TreeNode> parentMergeSources,
            TreeChangedNode chgChild)
        {
            if (chgChild.Deleted)
                return null;

            if (chgChild.MovedSrc)
                return null;

            // With no parent merge sources there is nothing to look up by name.
            if (parentMergeSources == null ||
                parentMergeSources.Count == 0)
                return null;

            IList<TreeNode> result = new List<TreeNode>();

            foreach (TreeNode parentMergeSource in parentMergeSources)
            {
                TreeNode mergeNodeChild = parentMergeSource.GetChildByName(
                    chgChild.Name);

                if (mergeNodeChild == null)
                    continue;

                // A matching name is not enough; the node types must also be compatible, for
                // example file against file.
                if (!GitNodeTypeComparer.AreCompatibleNodeTypes(
                        mergeNodeChild, chgChild))
                    continue;

                result.Add(mergeNodeChild);
            }

            // An empty result becomes null so the caller does not enqueue the child.
            if (result.Count == 0)
                return null;

            return result;
        }

        /// <summary>
        /// Picks the first candidate that has revision info, is not yet loaded, and matches the Git
        /// revision; failing that, the first such candidate at all. Example: candidates [A loaded,
        /// B different, C same] give C, and without C they give B.
        /// </summary>
        static TreeNode GetNodeForAdded(
          IList<TreeNode> mergeSourceNodes,
          TreeChangedNode addedChg,
          string addedGitRevision,
          PlasticLoadedItemsChecker loadedItemChecker,
          GitSameRevisionChecker sameRevisionChecker)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            IList<TreeNode> mergeNodesSameItemId = new List<TreeNode>();

            foreach (TreeNode mergeSourceNode in mergeSourceNodes)
            {
                if (mergeSourceNode.RevInfo == null)
                    continue;

                if (loadedItemChecker.IsItemAlreadyLoaded(mergeSourceNode.RevInfo))
                    continue;

                if (sameRevisionChecker.IsSameRevision(
                        addedGitRevision, mergeSourceNode.RevInfo))
                    return mergeSourceNode;

                mergeNodesSameItemId.Add(mergeSourceNode);
            }

            if (mergeNodesSameItemId.Count == 0)
                return null;

            return mergeNodesSameItemId[0];
        }

        static XlinkTreeNode GetNodeForAddedXlink(
          IList<TreeNode> mergeSourceNodes,
          TreeChangedNode addedChg)
        {
            IList<XlinkTreeNode> mergeXlinkNodesSameRepo = new List<XlinkTreeNode>();

            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            // The foreach casts each merge source to XlinkTreeNode, so a non-xlink node in the
            // list would throw InvalidCastException.
            foreach (XlinkTreeNode mergeSourceNode in mergeSourceNodes)
            {
                if (!ArePointingToSameRepository(mergeSourceNode.Xlink, addedChg.Xlink))
                    continue;

                // A candidate with the same changeset guid wins at once; otherwise the first
                // candidate in the same repository is used.
                if (mergeSourceNode.Xlink.ChangesetGuid == addedChg.Xlink.ChangesetGuid)
                    return mergeSourceNode;

                mergeXlinkNodesSameRepo.Add(mergeSourceNode);
            }

            if (mergeXlinkNodesSameRepo.Count == 0)
                return null;

            return mergeXlinkNodesSameRepo[0];
        }

        /// <summary>
        /// Needs both the same item id and the same Git revision; unlike the added case, there is
        /// no fallback candidate.
        /// </summary>
        static TreeNode GetNodeForChanged(
            IList<TreeNode> mergeSourceNodes,
            TreeChangedNode changedChg,
            string changedGitRevision,
            GitSameRevisionChecker sameRevisionChecker)
        {
            if (mergeSourceNodes == null || mergeSourceNodes.Count == 0)
                return null;

            if (changedChg.Xlinked)
                return null;

            if (changedChg.IsDirectory())
                return null;

            foreach (TreeNode mergeSourceNode in mergeSourceNodes)
            {
                // RevInfo is dereferenced without a null check on either side.
                if (mergeSourceNode.RevInfo.ItemId != changedChg.RevInfo.ItemId)
                    continue;

                if (!sameRevisionChecker.IsSameRevision(
                        changedGitRevision, mergeSourceNode.RevInfo))
                    continue;

                return mergeSourceNode;
            }

            return null;
        }

        /// <summary>
        /// Both xlinks must agree on whether repository and server are relative. Repository names
        /// are compared only when not relative, and servers only when not relative, ignoring case.
        /// Example: two relative-repository xlinks with servers "Host" and "host" return true.
        /// </summary>
        static bool ArePointingToSameRepository(Xlink xlink1, Xlink xlink2)
        {
            if (xlink1.RelativeRepository != xlink2.RelativeRepository)
                return false;

            if (xlink1.RelativeServer != xlink2.RelativeServer)
                return false;

            if (!xlink1.RelativeRepository &&
                xlink1.RepSpec.Name != xlink2.RepSpec.Name)
                return false;

            if (xlink1.RelativeServer)
                return true;

            return xlink1.RepSpec.Server.Equals(
                xlink2.RepSpec.Server,
                System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
