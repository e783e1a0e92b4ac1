/*
 * Edits a tree of changed nodes in place from path-based merge operations: adding, replacing,
 * removing, moving and modifying items, and pruning nodes that carry no change. Each operation
 * resolves its paths through ProcessNodeToModify, which turns every plain TreeNode met on the way
 * into a TreeChangedNode and swaps it into its parent, so edits always land on changed nodes
 * attached to the tree. The node a path resolves to is flagged CheckedOut when requested.
 * FillCheckinData seeds checkin data from the node's revision, and a protection of -1 means
 * "unchanged", which CutNodesFromTree relies on when deciding what to keep.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Composite change tree manipulation operations
    /// </summary>
    internal static class ChangedTreeOperations
    {
        /// <summary>
        /// Returns the same object when it is already a changed node; otherwise builds a Normal
        /// changed node with the same name, revision, protection, xlink and children.
        /// </summary>
        internal static TreeChangedNode BuildChangedNode(TreeNode node)
        {
            TreeChangedNode asChanged = node as TreeChangedNode;
            if (asChanged != null)
                return asChanged;

            var result = new TreeChangedNode(node.Name, node.RevInfo, TreeNodeStatus.Normal);
            result.ItemFSProtection = node.ItemFSProtection;
            if (XlinkTreeNode.IsXlinkNode(node))
                result.Xlink = XlinkTreeNode.GetXlink(node);

            // -1 is used, so a rebuilt node does not count as a
            // protection change. Only -1 means no change.
            FillCheckinData(result, -1);

            if (!node.HasChildren)
                return result;

            TreeNodeServer.SetChildren(result, node, true);
            return result;
        }

        /// <summary>
        /// Removes unused changed nodes, that is those nodes with no changes at all
        /// </summary>
        /// <param name="tree">The changed tree</param>
        internal static void CutNodesFromTree(TreeChangedNode tree)
        {
            if (!tree.HasChildren)
                return;

            // Walks backwards so RemoveChildAt(i) does not shift the indices still to be visited;
            // children are pruned before their parent is tested, so a directory whose descendants
            // were all cut can itself be cut.
            for (int i = tree.ChildrenCount - 1; i >= 0; i--)
            {
                TreeChangedNode child = tree.GetChild(i) as TreeChangedNode;
                // Plain TreeNode children carry no change and are dropped outright.
                if (child == null)
                {
                    tree.RemoveChildAt(i);
                    continue;
                }

                if (child.HasChildren)
                    CutNodesFromTree(child);

                if (!IsChangedNodeNeeded(child))
                    tree.RemoveChildAt(i);
            }
        }

        internal static TreeChangedNode AddNode(
            string path, RevisionInfo revInfo, Xlink xlink, int fsProtections,
            TreeChangedNode tree)
        {
            string parentPath = MergePathOperations.GetParent(path);
            // The parent directory is checked out because it receives a new child.
            TreeNode parent = ProcessNodeToModify(
                parentPath, tree, true);

            string name = MergePathOperations.GetName(path);
            // Status is Copied when no xlink is given and Added when one is; for example an xlink
            // at "/a/b" adds b as Added under the checked-out /a.
            TreeChangedNode newChild = new TreeChangedNode(
                name, revInfo, xlink == null ? TreeNodeStatus.Copied : TreeNodeStatus.Added);
            newChild.Xlink = xlink;
            FillCheckinData(newChild, fsProtections);

            parent.AddChild(newChild);

            return newChild;
        }

        internal static TreeChangedNode ReplaceNode(
            string path, RevisionInfo newRevInfo, Xlink newXlink,
            int newItemFSProtection, TreeChangedNode tree)
        {
            // Directory revisions are refused with a warning and null is returned, leaving the
            // tree untouched, so callers must handle null.
            if (newRevInfo != null && newRevInfo.Type == EnumRevisionType.enDirectory)
            {
                mLog.WarnFormat("Directory revision can't be replaced (Item:{0}).", path);
                return null;
            }

            TreeChangedNode node = ProcessNodeToModify(path, tree, true);

            // An xlink takes priority over a revision; a revision change turns a Normal node into
            // Copied.
            UpdatedNodeInfo(node, newRevInfo, newXlink);

            FillCheckinData(node, newItemFSProtection);

            return node;
        }

        internal static void RemoveNode(string path, object itemId, TreeChangedNode tree,
            SimpleCopiedItems simpleCopied)
        {
            string parentPath = MergePathOperations.GetParent(path);
            // The parent is checked out while the node itself is only resolved, then handed to
            // ChangedNodeDeleter.
            ProcessNodeToModify(parentPath, tree, true);

            TreeChangedNode node = ProcessNodeToModify(path, tree, false);

            ChangedNodeDeleter.Delete(node, tree, simpleCopied);
        }

        internal static void MoveNode(
            string srcPath, string dstPath, TreeChangedNode tree, bool bIsSimpleCopied)
        {
            // The source node is resolved without checkout, while both parents are checked out
            // because their contents change.
            TreeChangedNode nodeToMove = ProcessNodeToModify(srcPath, tree, false);

            TreeChangedNode srcParent = ProcessNodeToModify(
                MergePathOperations.GetParent(srcPath), tree, true);

            TreeChangedNode dstParent = ProcessNodeToModify(
                MergePathOperations.GetParent(dstPath), tree, true);

            srcParent.RemoveChild(nodeToMove);

            string newName = MergePathOperations.GetName(dstPath);

            // A node that is already a move destination, or a simple copy, is only renamed and
            // reparented, so moving it again does not create a second source/destination pair.
            if (nodeToMove.MovedDst || bIsSimpleCopied)
            {
                nodeToMove.Name = newName;
                dstParent.AddChild(nodeToMove);
                return;
            }

            TreeMovedNode srcMvNode;
            TreeMovedNode dstMvNode;

            // Otherwise a MovedSrc node stays under the old parent with the old name and a
            // MovedDst node goes under the new parent, each referencing the other.
            BuildTreeMovedNodes(nodeToMove, newName, out srcMvNode, out dstMvNode);

            srcParent.AddChild(srcMvNode);
            dstParent.AddChild(dstMvNode);
        }

        internal static void ModifyNode(
            string path, int newItemFsProtection, long newRevId, long newSize,
            string newHash, TreeChangedNode tree)
        {
            TreeChangedNode item = ProcessNodeToModify(path, tree, true);

            item.CheckedOut = true;

            FillCheckinData(item, newItemFsProtection);

            // These assignments come after FillCheckinData so the new hash overwrites the one
            // copied from the current revision.
            item.CheckinData.NewId = newRevId;
            item.CheckinData.Hash = newHash;
            item.CheckinData.Size = newSize;
        }

        static void BuildTreeMovedNodes(
            TreeChangedNode srcNode, string newName,
            out TreeMovedNode srcMvNode, out TreeMovedNode dstMvNode)
        {
            srcMvNode = new TreeMovedNode(
                srcNode.Name, srcNode.RevInfo, TreeNodeStatus.MovedSrc);

            dstMvNode = new TreeMovedNode(
                newName, srcNode.RevInfo, TreeNodeStatus.MovedDst);

            srcMvNode.SetMoveReference(dstMvNode);
            dstMvNode.SetMoveReference(srcMvNode);

            // The destination inherits the source's protection and children, so the moved subtree
            // keeps its content.
            dstMvNode.ItemFSProtection = srcNode.ItemFSProtection;

            TreeNodeServer.SetChildren(dstMvNode, srcNode, true);

            if (srcNode.CheckinData != null)
            {
                // The destination shares the source's existing checkin data object instead of
                // copying it; only without one is fresh data with protection -1 created.
                dstMvNode.CheckinData = srcNode.CheckinData;
                return;
            }

            FillCheckinData(dstMvNode, -1);
        }

        static void UpdatedNodeInfo(
            TreeChangedNode node, RevisionInfo newRevInfo, Xlink newXlink)
        {
            // With neither a revision nor an xlink the node is left unchanged.
            if (newRevInfo == null && newXlink == null)
                return;

            if (newXlink != null)
            {
                node.Xlink = newXlink;
                return;
            }

            if (node.Status == TreeNodeStatus.Normal) node.Status = TreeNodeStatus.Copied;

            node.UpdateRevisionInfo(newRevInfo);
        }

        static TreeChangedNode ProcessNodeToModify(
            string path, TreeChangedNode root, bool bCheckOut)
        {
            TreeChangedNode nodeToProcess = ProcessNodeToModify(path, root);

            if (bCheckOut)
                nodeToProcess.CheckedOut = true;

            return nodeToProcess;
        }

        static TreeChangedNode ProcessNodeToModify(string path, TreeChangedNode root)
        {
            // Other paths start with '/', so the first split segment is empty and the walk starts
            // at index 1; for example "/src/a.txt" gives "", "src", "a.txt" and visits src, then
            // a.txt.
            if (path == "/")
                return root;

            string[] splitPath = path.Split('/');

            TreeChangedNode result = root;
            for (int i = 1; i < splitPath.Length; i++)
            {
                TreeNode child = result.GetChildByName(splitPath[i]);
                // A missing segment is reported through ThrowPathNotFoundError with the full path.
                if (child == null)
                    TreeOperations.ThrowPathNotFoundError(path);

                TreeChangedNode changedChild = BuildChangedNode(child);

                // rebuilded nodes must to be replaced in the original tree but not
                // copies
                if (!object.ReferenceEquals(changedChild, child))
                    TreeNodeServer.ReplaceChildByReference(result, changedChild, child);

                result = changedChild;
            }
            return result;
        }

        static void FillCheckinData(TreeChangedNode node, int fsProtections)
        {
            // Existing checkin data is kept; only hash, type and protection are refreshed.
            if (node.CheckinData == null) node.CheckinData = new CheckinItemData();

            if (node.RevInfo != null)
            {
                node.CheckinData.Hash = node.RevInfo.Hash;
                node.CheckinData.Type = node.RevInfo.Type;
            }

            node.CheckinData.ItemFSProtection = fsProtections;
        }

        /// <summary>
        /// Only a Normal directory with no children, no xlink and unchanged protection (no checkin
        /// data or -1) is unneeded; Normal files are always kept. For example a Normal directory
        /// emptied by pruning with protection -1 is removed.
        /// </summary>
        static bool IsChangedNodeNeeded(TreeChangedNode chgNode)
        {
            if (!chgNode.Normal)
                return true;

            if (chgNode.HasChildren)
                return true;

            if (!chgNode.IsDirectory())
                return true;

            if (chgNode.Xlinked)
                return true;

            return chgNode.CheckinData != null
                   && chgNode.CheckinData.ItemFSProtection != -1;
        }

        static readonly ILog mLog = LogManager.GetLogger(
            "MergeTreeOperations");
    }
}
