/*
 * Builds trees for changesets being pushed, using the revisions that are new in the push and the
 * children stored in a ChildrenItemsDiskCache. Build indexes the new revisions by changeset and by
 * id. CalculatePartialTree loads only the children of the changeset's own new revisions, while
 * CalculateFullTree walks every stored directory from a root. Both hand their result to
 * CloudPartialTreeBuilder together with a PushPartialTreeCopiedCalculator. Nodes registered
 * through RegisterPossibleBaseCommonChangesetForCopied go to every calculator built afterwards, so
 * registration must come before the calculations that should see them.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Serialization;
using Codice.Utils;

namespace Codice.CM.Server.Replication.Cloud
{
    internal class CloudPushPartialTreesBuilder
    {
        private CloudPushPartialTreesBuilder(ChildrenItemsDiskCache childrenCache)
        {
            mChildrenCache = childrenCache;
        }

        internal static CloudPushPartialTreesBuilder Build(
            List<RevisionInfo> newRevs,
            ChildrenItemsDiskCache childrenCache)
        {
            CloudPushPartialTreesBuilder result = new CloudPushPartialTreesBuilder(childrenCache);
            result.BuildRevisionCaches(newRevs);
            return result;
        }

        /// <summary>
        /// A changeset with no new revisions gets an empty revision list, so no children are loaded
        /// from the cache.
        /// </summary>
        internal TreeNode CalculatePartialTree(ChangesetInfo cset, TreeNode fullParentTree)
        {
            List<RevisionInfo> revs;
            if (!mRevisionsByCset.TryGetValue(cset.ChangesetId, out revs))
                revs = new List<RevisionInfo>();

            List<ChildItem> childs = mChildrenCache.LoadChildren(revs);

            PushPartialTreeCopiedCalculator copiedCalculator = PushPartialTreeCopiedCalculator.Build(
                fullParentTree, mChildrenCache, mRevisionsById, mPossibleCopiedNodesFromCommonCsets);

            return CloudPartialTreeBuilder.Build(cset.RootRevId, childs, revs, copiedCalculator);
        }

        internal TreeNode CalculateFullTree(long rootRevisionId)
        {
            // Unlike the partial case, no parent tree is given (null is passed), and every known
            // new revision is supplied rather than only those of one changeset.
            List<ChildItem> children = mChildrenCache.LoadAllChildren(rootRevisionId);

            PushPartialTreeCopiedCalculator copiedCalculator =
                PushPartialTreeCopiedCalculator.Build(null, mChildrenCache, mRevisionsById, mPossibleCopiedNodesFromCommonCsets);

            return CloudPartialTreeBuilder.Build(
                rootRevisionId, children, new List<RevisionInfo>(mRevisionsById.Values), copiedCalculator);
        }

        /// <summary>
        /// Walks the tree breadth-first and indexes each node by its revision id. A node without
        /// RevInfo is skipped together with its subtree. An already registered revision stops the
        /// descent at that node, so when overlapping trees are registered, the first node seen for
        /// each id is the one kept.
        /// </summary>
        internal void RegisterPossibleBaseCommonChangesetForCopied(TreeNode tree)
        {
            Queue<TreeNode> nodes = new Queue<TreeNode>();
            nodes.Enqueue(tree);

            while (nodes.Count > 0)
            {
                TreeNode node = nodes.Dequeue();

                if (node.RevInfo == null)
                    continue;

                if (mPossibleCopiedNodesFromCommonCsets.ContainsKey(node.RevInfo.Id))
                    continue;

                mPossibleCopiedNodesFromCommonCsets.Add(node.RevInfo.Id, node);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    nodes.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// A later revision with the same id overwrites the earlier one in mRevisionsById, while
        /// mRevisionsByCset keeps every occurrence in input order.
        /// </summary>
        private void BuildRevisionCaches(List<RevisionInfo> newRevs)
        {
            foreach (RevisionInfo revInfo in newRevs)
            {
                List<RevisionInfo> revsOfCurrentCset;
                if (!mRevisionsByCset.TryGetValue(revInfo.Changeset, out revsOfCurrentCset))
                {
                    revsOfCurrentCset = new List<RevisionInfo>();
                    mRevisionsByCset[revInfo.Changeset] = revsOfCurrentCset;
                }

                revsOfCurrentCset.Add(revInfo);
                mRevisionsById[revInfo.Id] = revInfo;
            }
        }

        ChildrenItemsDiskCache mChildrenCache;

        Dictionary<long, List<RevisionInfo>> mRevisionsByCset =
            new Dictionary<long, List<RevisionInfo>>();

        Dictionary<long, RevisionInfo> mRevisionsById =
            new Dictionary<long, RevisionInfo>();

        Dictionary<long, TreeNode> mPossibleCopiedNodesFromCommonCsets =
            new Dictionary<long, TreeNode>();
    }
}
