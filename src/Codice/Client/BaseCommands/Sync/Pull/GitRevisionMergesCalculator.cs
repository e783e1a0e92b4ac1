/*
 * Works out, for each pending merge link of a pull, which item revisions in a changed tree came
 * from that link's source changeset, and stores them on the link. The public entry loads each
 * link's source tree, indexes it by item id, then walks the changed tree breadth-first. Each
 * surviving node is classed as copied, replaced or merged by comparing its revision with those
 * indexes and with the parent tree's index. Changes build up per link and are written back only at
 * the end, and only for links that got at least one.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using Codice.Client.Commands.Tree;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull
{
    public static class GitRevisionMergesCalculator
    {
        public static void CalculateRevisionMerges(
            TreeChangedNode chgTree,
            TreeNode parentTree,
            PendingMergeLink[] merges,
            ITreeLoader plasticCsetTreeLoader)
        {
            // With no changed tree or no links there is nothing to attribute, and the loader is
            // never called.
            if (chgTree == null || merges == null || merges.Length == 0)
                return;

            IList<MergeInfo> mergeInfos = FillMergesInfo(merges, plasticCsetTreeLoader);

            CalculateRevisionMerges(
                chgTree,
                TreeContent.Build(parentTree),
                mergeInfos);

            // Runs after the whole walk, so each link gets its full set of changes in one
            // assignment.
            FillRevisionMerges(mergeInfos);
        }

        static void FillRevisionMerges(IList<MergeInfo> merges)
        {
            foreach (MergeInfo mergeInfo in merges)
            {
                // Skipping empty lists leaves the link's existing RevisionMerges untouched rather
                // than setting an empty array.
                if (mergeInfo.RevisionMerges.Count == 0)
                    continue;

                mergeInfo.MergeLink.RevisionMerges =
                    mergeInfo.RevisionMerges.ToArray();
            }
        }

        /// <summary>
        /// Breadth-first walk; a deleted node or move source is skipped together with its whole
        /// subtree, because its children are never enqueued.
        /// </summary>
        static void CalculateRevisionMerges(
            TreeChangedNode chgTree,
            TreeContent parentContent,
            IList<MergeInfo> merges)
        {
            Queue<TreeChangedNode> nodesQueue = new Queue<TreeChangedNode>();

            nodesQueue.Enqueue(chgTree);

            while (nodesQueue.Count > 0)
            {
                TreeChangedNode node = nodesQueue.Dequeue();

                if (node.Deleted || node.MovedSrc)
                    continue;

                CalculateRevisionMerge(
                    node, parentContent, merges);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    nodesQueue.Enqueue(child);
            }
        }

        static void CalculateRevisionMerge(
            TreeChangedNode chgNode,
            TreeContent parentContent,
            IList<MergeInfo> merges)
        {
            // Copied and replaced are checked separately, so a node flagged as both can record two
            // changes. Directories stop after those checks, and only checked-out files go on to
            // the merged check.
            if (chgNode.Added || chgNode.Xlinked || chgNode.RevInfo == null)
                return;

            if (chgNode.SimpleCopied)
                CalculateCopiedRevisionMerge(chgNode, merges);

            if (chgNode.Replaced)
                CalculateReplacedRevisionMerge(chgNode, merges);

            if (chgNode.IsDirectory())
                return;

            if (!chgNode.CheckedOut)
                return;

            CalculatedMergedRevisionMerge(chgNode, parentContent, merges);
        }

        static void CalculateCopiedRevisionMerge(
            TreeChangedNode chgNode,
            IList<MergeInfo> merges)
        {
            CalculateModifiedOnSourceRevisionMerge(
                chgNode, merges, MergeChangeType.Copied);
        }

        static void CalculateReplacedRevisionMerge(
            TreeChangedNode chgNode,
            IList<MergeInfo> merges)
        {
            CalculateModifiedOnSourceRevisionMerge(
                chgNode, merges, MergeChangeType.Replaced);
        }

        /// <summary>
        /// Gives the node's own revision to the first link whose source tree holds that exact item
        /// and revision id; the break keeps it to one link even if several sources contain it.
        /// </summary>
        static void CalculateModifiedOnSourceRevisionMerge(
            TreeChangedNode chgNode,
            IList<MergeInfo> merges,
            MergeChangeType type)
        {
            foreach (MergeInfo mergeInfo in merges)
            {
                if (!mergeInfo.Content.ContainsRevision(chgNode.RevInfo))
                    continue;

                mergeInfo.RevisionMerges.Add(
                    new MergeChange(
                        chgNode.RevInfo.ItemId, chgNode.RevInfo.Id, type));
                break;
            }
        }

        /// <summary>
        /// For each link, a change is recorded only if the source differs from both the parent and
        /// the result for this item. Example: item 7 is rev 10 in the parent and rev 12 in the
        /// result; a source holding rev 11 records (7, 11, Merged), while a source holding 10 or 12
        /// records nothing. Unlike the copied case, every matching link records.
        /// </summary>
        static void CalculatedMergedRevisionMerge(
            TreeChangedNode chgNode,
            TreeContent parentContent,
            IList<MergeInfo> merges)
        {
            // Null when the item is missing from the parent tree; ContainsRevision then returns
            // false, so that first check never skips.
            RevisionInfo parentRevision =
                parentContent.GetLoadedRevisionForItem(chgNode.RevInfo.ItemId);

            foreach (MergeInfo mergeInfo in merges)
            {
                if (mergeInfo.Content.ContainsRevision(parentRevision))
                    continue;

                if (mergeInfo.Content.ContainsRevision(chgNode.RevInfo))
                    continue;

                RevisionInfo revInfoOnDestination =
                    mergeInfo.Content.GetLoadedRevisionForItem(chgNode.RevInfo.ItemId);

                // The item does not exist in this source tree, so it has no revision to record.
                if (revInfoOnDestination == null)
                    continue;

                mergeInfo.RevisionMerges.Add(
                    new MergeChange(
                        revInfoOnDestination.ItemId,
                        revInfoOnDestination.Id,
                        MergeChangeType.Merged));
            }
        }

        /// <summary>
        /// Keeps link order. A link whose tree the loader returns as null is dropped, so later
        /// steps never see it and it gets no revision merges.
        /// </summary>
        static IList<MergeInfo> FillMergesInfo(
            PendingMergeLink[] merges,
            ITreeLoader plasticCsetTreeLoader)
        {
            IList<MergeInfo> mergesInfo = new List<MergeInfo>(merges.Length);

            foreach (PendingMergeLink merge in merges)
            {
                TreeNode tree = plasticCsetTreeLoader.LoadTree(merge.SourceChangesetId);
                if (tree == null)
                    continue;

                mergesInfo.Add(new MergeInfo(
                    merge,
                    TreeContent.Build(tree)));
            }

            return mergesInfo;
        }

        /// <summary>
        /// Pairs one link with its indexed source tree and collects the changes found for it during
        /// the walk.
        /// </summary>
        class MergeInfo
        {
            internal readonly PendingMergeLink MergeLink;
            internal readonly TreeContent Content;
            internal readonly List<MergeChange> RevisionMerges =
                new List<MergeChange>();

            internal MergeInfo(PendingMergeLink mergeLink, TreeContent content)
            {
                MergeLink = mergeLink;
                Content = content;
            }
        }

        /// <summary>
        /// Index of a tree's nodes by item id, used to ask which revision of an item a tree holds.
        /// </summary>
        class TreeContent
        {
            TreeContent() { }

            internal static TreeContent Build(TreeNode tree)
            {
                TreeContent result = new TreeContent();
                result.Fill(tree);
                return result;
            }

            internal RevisionInfo GetLoadedRevisionForItem(long itemId)
            {
                if (!mNodeByItemId.TryGetValue(itemId, out TreeNode node))
                    return null;

                return node.RevInfo;
            }

            /// <summary>
            /// True only when the tree holds the same item at exactly the same revision id; a null
            /// revision or an unknown item gives false.
            /// </summary>
            internal bool ContainsRevision(RevisionInfo revInfo)
            {
                if (revInfo == null)
                    return false;

                if (!mNodeByItemId.TryGetValue(revInfo.ItemId, out TreeNode node))
                    return false;

                // node.RevInfo cannot be null here, because Fill indexes only nodes that have
                // revision info.
                return revInfo.Id == node.RevInfo.Id;
            }

            void Fill(TreeNode tree)
            {
                Queue<TreeNode> nodesQueue = new Queue<TreeNode>();

                nodesQueue.Enqueue(tree);

                while (nodesQueue.Count > 0)
                {
                    TreeNode node = nodesQueue.Dequeue();

                    // Dictionary.Add throws ArgumentException if the same item id appears twice in
                    // one tree. A node without revision info is not indexed, but its children
                    // still are.
                    if (node.RevInfo != null)
                        mNodeByItemId.Add(node.RevInfo.ItemId, node);

                    if (!node.HasChildren)
                        continue;

                    foreach (TreeNode child in node.Children)
                        nodesQueue.Enqueue(child);
                }
            }

            readonly Dictionary<long, TreeNode> mNodeByItemId =
                new Dictionary<long, TreeNode>();
        }
    }
}
