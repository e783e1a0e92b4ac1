/*
 * Builds the complete tree of a new changeset without reloading it from storage. The parent's
 * server tree is cloned and the client's changed tree is applied to it. The revision data and
 * file-system protections produced by the checkin are then copied onto every touched node.
 * Revisions left with an empty GUID are replaced by stored copies through IRevisionRetriever.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Server.Merge;
using SecurityManager;

using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    public class CheckinTreeBuilder
    {
        /// <summary>
        /// ciResultTree must not be null, since its root supplies the repository id. changedTree is
        /// modified in place by CleanChangedTree, and serverTree is cloned rather than changed.
        /// </summary>
        public static TreeNode BuildFullTree(
            TreeNode ciResultTree,
            TreeNode serverTree,
            TreeChangedNode changedTree,
            IRevisionRetriever revisionRetriever)
        {
            CleanChangedTree(changedTree);

            TreeOperations treeOps = new TreeOperations(new NodeCreator());

            TreeNode serverTreeClone = treeOps.BuildChangedNode(serverTree);

            ChangedTreeApplier changedApplier = new ChangedTreeApplier(treeOps, false);
            // Returns the nodes the changes touched, which are the only ones whose revisions are
            // overridden below.
            List<TreeNode> modifiedNodes = changedApplier.ApplyChanges(serverTreeClone, changedTree);

            // The duplicate check runs only when moves, additions or deletions changed the
            // structure.
            if (changedApplier.HasAppliedStructureChanges())
                DuplicatesInTreeChecker.CheckDuplicatesOnTree(serverTreeClone);

            // Add the root node to the list of changed nodes
            modifiedNodes.Insert(0, serverTreeClone);

            OverrideNewRevisionsAndFSProtections(modifiedNodes, ciResultTree);

            FixIncompleteRevisions(
                ciResultTree.RevInfo.RepId, modifiedNodes, revisionRetriever);

            return serverTreeClone;
        }

        /// <summary>
        /// Recursively clears the result node of move destinations and the loaded node of move
        /// sources; a node can be both.
        /// </summary>
        public static void CleanChangedTree(TreeChangedNode node)
        {
            if (node.MovedDst)
                ((TreeMovedNode)node).SetResultNode(null);

            if (node.MovedSrc)
                ((TreeMovedNode)node).SetLoadedNode(null);

            if (!node.HasChildren)
                return;

            foreach(TreeChangedNode child in node.Children)
            {
                CleanChangedTree(child);
            }
        }

        /// <summary>
        /// Nodes are matched to the result tree by item id. A node with no match is logged as a
        /// warning and then fails the assertion. A null list or result tree does nothing.
        /// </summary>
        static void OverrideNewRevisionsAndFSProtections(
            List<TreeNode> nodes,
            TreeNode resultTree)
        {
            if (resultTree == null)
                return;

            if (nodes == null)
                return;

            Dictionary<object, TreeNode> itemTreeNodeCache = new Dictionary<object, TreeNode>();
            FillItemTreeNodeCache(resultTree, itemTreeNodeCache);

            foreach(TreeNode modifiedNode in nodes)
            {
                TreeNode fromResult;

                if (!itemTreeNodeCache.TryGetValue(
                    modifiedNode.ItemId, out fromResult))
                {
                    mLogCI.WarnFormat(
                        "The revision of the item {0} was not found in the result tree (old revid:{1})",
                        modifiedNode.RevInfo.ItemId,
                        modifiedNode.RevInfo.Id);

                    CmAssert.AssertIsNotNull(fromResult);
                }

                modifiedNode.UpdateRevisionInfo(fromResult.RevInfo);
                modifiedNode.ItemFSProtection = fromResult.ItemFSProtection;
            }
        }

        /// <summary>
        /// Walks the whole result tree depth first; when an item id occurs more than once, the last
        /// node visited wins.
        /// </summary>
        static void FillItemTreeNodeCache(TreeNode node, Dictionary<object, TreeNode> cache)
        {
            cache[node.ItemId] = node;

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                FillItemTreeNodeCache(child, cache);
            }
        }

        /// <summary>
        /// Only nodes whose revision id was looked up get a new RevInfo; nodes without RevInfo are
        /// skipped.
        /// </summary>
        static void FixIncompleteRevisions(
            RepId repId, List<TreeNode> nodes, IRevisionRetriever revisionRetriever)
        {
            Dictionary<long, RevisionInfo> revisionsToComplete =
                GetRevisionsToComplete(repId, nodes, revisionRetriever);

            if (revisionsToComplete.Count == 0)
                return;

            foreach(TreeNode chgNode in nodes)
            {
                RevisionInfo revInfoFixed;

                if (chgNode.RevInfo == null)
                    continue;

                if (!revisionsToComplete.TryGetValue(
                    chgNode.RevInfo.Id, out revInfoFixed))
                    continue;

                chgNode.RevInfo = revInfoFixed;
            }
        }

        /// <summary>
        /// Example: nodes with revisions 5 (empty GUID) and 7 (GUID set) produce ids [5] and one
        /// retriever call. The result is read by position, so entry i is taken as the revision for
        /// ids[i].
        /// </summary>
        static Dictionary<long, RevisionInfo> GetRevisionsToComplete(
            RepId repId, List<TreeNode> nodes, IRevisionRetriever revisionRetriever)
        {
            List<long> ids = new List<long>();
            foreach (TreeNode node in nodes)
            {
                if (node.RevInfo == null)
                    continue;

                if (node.RevInfo.GUID == Guid.Empty)
                    ids.Add(node.RevInfo.Id);
            }

            Dictionary<long, RevisionInfo> revisionsToComplete =
                new Dictionary<long, RevisionInfo>();

            if (ids.Count == 0)
                return revisionsToComplete;

            List<RevisionInfo> storedRevInfos =
                revisionRetriever.GetRevisionInfos(repId, ids);

            for (int i = 0; i < ids.Count; i++)
            {
                revisionsToComplete.Add(
                    ids[i],
                    storedRevInfos[i]);
            }

            return revisionsToComplete;
        }

        private static readonly ILog mLogCI = LogManager.GetLogger("Checkin");

        /// <summary>
        /// Copies name, revision and protection. A changed node whose item id is a Guid is wrapped
        /// in an XlinkTreeNode that carries its Xlink.
        /// </summary>
        class NodeCreator : TreeOperations.INodeCreator
        {
            public TreeNode InstanceNode(TreeNode node)
            {
                TreeNode newNode = new TreeNode(
                    node.Name, node.RevInfo, node.ItemFSProtection);

                if (!(node.ItemId is Guid))
                    return newNode;

                TreeChangedNode chgNode = node as TreeChangedNode;

                if (chgNode == null)
                    return newNode;

                return new XlinkTreeNode(newNode, chgNode.Xlink);
            }
        }

        public interface IRevisionRetriever
        {
            List<RevisionInfo> GetRevisionInfos(RepId repId, List<long> revIds);
        }
    }

    /// <summary>
    /// Reads revisions through the data layer query factory; BuildFullTree receives it from
    /// CheckinOperation when caching a tree.
    /// </summary>
    class DatalayerRevisionRetriever :
        CheckinTreeBuilder.IRevisionRetriever
    {
        List<RevisionInfo> CheckinTreeBuilder.IRevisionRetriever.GetRevisionInfos(
            RepId repId, List<long> revIds)
        {
            return DataQueryFactory.Get().GetRevisionInfos(repId, revIds);
        }
    }
}
