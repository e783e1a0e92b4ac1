/*
 * Removes from the workspace changes tree the changes that a checkin has consumed, by walking the
 * checked-in changes tree and the workspace changes tree side by side. RemoveChanges starts at the
 * workspace node for the base path and recurses depth-first over the checked-in children. Each
 * child is matched to its workspace node through a transformer move rule, a writable xlink item id
 * or a reference lookup, and to its result-tree node by name. Emptied nodes are detached, or, at
 * the checkin root, turned back into normal nodes carrying the result revision. mbCleanAll records
 * when the whole changes tree has emptied, and callers read it through IsCleanAllNeeded after
 * RemoveChanges.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.Client.Commands.Mount;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.TransformerRule;
using Codice.Client.Common;
using Codice.Client.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree.Changes
{
    public class ChangesRemover
    {
        /// <summary>
        /// With no rules the cache is empty, so children are matched only by xlink item id or by
        /// reference.
        /// </summary>
        public ChangesRemover(TreeChangedNode changedTree)
            : this(changedTree, null, null)
        {
        }

        public ChangesRemover(
            TreeChangedNode changedTree,
            IList<ExtendedTransformerRule> rules,
            MountPointId mountId)
        {
            mTreeChangedNode = changedTree;
            mRulesCache = TransformerRuleCache.BuildForMount(rules, mountId);
        }

        internal void RemoveChanges(
            string cmBasePath, TreeChangedNode ciChanges, TreeNode result)
        {
            // Reset on each call so the answer of an earlier checkin does not carry over.
            mbCleanAll = false;

            RemoveChangesFromTree(
                GetNodeForPath(cmBasePath), ciChanges, result, true);

            // Useless-node cleanup runs only when the checkin started at the workspace root "/".
            if (cmBasePath != "/")
                return;

            CleanUselessNodes(mTreeChangedNode);
        }

        internal bool IsCleanAllNeeded()
        {
            return mbCleanAll;
        }

        void RemoveChangesFromTree(
            TreeChangedNode wkChangedNode,
            TreeChangedNode ciChangedNode,
            TreeNode ciResultNode,
            bool bIsRootChange)
        {
            ChangesRemoverChecker.CheckNotNullChangedNodes(
                wkChangedNode, ciChangedNode, ciResultNode);

            // Children are processed first, so a parent is judged only after its emptied children
            // have been detached.
            if (ciChangedNode.HasChildren)
            {
                foreach (TreeChangedNode ciChild in ciChangedNode.Children)
                {
                    RemoveChangesFromTree(
                        GetWorkspaceChangedChild(wkChangedNode, ciChild),
                        ciChild,
                        GetResultChild(ciResultNode, ciChild),
                        false);
                }
            }

            // A checked-in node with no workspace counterpart leaves nothing to remove at this
            // level.
            if (IsMissingTransformedNodeParent(wkChangedNode))
                return;

            if (!wkChangedNode.HasChildren)
            {
                // A parentless empty node is the changes-tree root itself, so the whole tree has
                // to be cleaned instead.
                if (wkChangedNode.Parent == null)
                {
                    mbCleanAll = true;
                    return;
                }

                // Below the checkin root an empty node is simply detached from its parent.
                if (!bIsRootChange)
                {
                    wkChangedNode.Parent.RemoveChild(wkChangedNode);
                    return;
                }

                // The checkin root stays in the tree but becomes a normal node at the result
                // revision.
                ProcessCheckoutIfNeeded(wkChangedNode, ciResultNode);
                return;
            }

            // Deleted and moved-source nodes that still have children are only checked against the
            // result node and are kept.
            if (IsMoveSourceOrDelete(wkChangedNode))
            {
                ChangesRemoverChecker.CheckNullResultNode(
                    wkChangedNode, ciChangedNode, ciResultNode);
            }
            else
            {
                // A node with remaining children but no result counterpart is left untouched.
                if (ciResultNode == null)
                    return;

                ProcessCheckoutIfNeeded(wkChangedNode, ciResultNode);
            }
        }

        void ProcessCheckoutIfNeeded(TreeChangedNode wkChangedNode, TreeNode resultNode)
        {
            // Read before ConvertToNormal, which resets the node's status.
            bool bNeedCheckout = TreeChangedNodeOperations.NeedCheckout(wkChangedNode);

            // ConvertToNormal returns the node that is now in the tree, so the later updates must
            // go to that one.
            wkChangedNode = TreeChangedNodeOperations.ConvertToNormal(
                wkChangedNode, wkChangedNode.Parent);

            wkChangedNode.UpdateRevisionInfo(resultNode.RevInfo);
            wkChangedNode.CheckedOut = bNeedCheckout;

            if (!bNeedCheckout)
                return;

            // An item that stays checked out gets a working revision in the result tree, derived
            // from the checked-in revision on the same branch.
            resultNode.UpdateRevisionInfo(
                TreeOperations.CheckoutRevision(resultNode.RevInfo, resultNode.RevInfo.BranchId));
        }

        void CleanUselessNodes(TreeChangedNode changesTree)
        {
            if (mbCleanAll)
                return;

            // Created once and reused by later RemoveChanges calls on the same remover.
            if (mCleaner == null)
                mCleaner = new ChangedTreeCleaner();

            mCleaner.Clean(changesTree);

            // A root that is neither checked out nor has children after cleaning holds no changes,
            // so everything gets cleaned.
            if (changesTree.CheckedOut || changesTree.HasChildren)
                return;

            mbCleanAll = true;
        }

        TreeNode GetResultChild(TreeNode parent, TreeChangedNode node)
        {
            // Deleted and moved-source items have no node in the result tree.
            if (node.Deleted || node.MovedSrc)
                return null;

            if (parent == null || !parent.HasChildren)
                return null;

            return parent.GetChildByName(node.Name);
        }

        bool IsMoveSourceOrDelete(TreeChangedNode wkChangedNode)
        {
            return wkChangedNode.Deleted || wkChangedNode.MovedSrc;
        }

        bool IsMissingTransformedNodeParent(TreeChangedNode wkChangedNode)
        {
            return wkChangedNode == null;
        }

        TreeChangedNode GetWorkspaceChangedChild(TreeChangedNode wkNode, TreeChangedNode ciChild)
        {
            TransformerMoveRule mvRule;
            // A move rule redirects the lookup to its destination path from the changes-tree root,
            // not to a child of wkNode.
            if (mRulesCache.TryGetMoveRule(ciChild.ItemId, out mvRule))
                return GetNodeForPath(mvRule.Destination);

            if (IsCheckedInXlinkTarget(ciChild))
                return GetCheckedInXlinkChangedChild(wkNode, ciChild);

            return TreeChangedNodeFinder.GetChildByReference(wkNode, ciChild);
        }

        bool IsCheckedInXlinkTarget(TreeChangedNode ciChild)
        {
            // Writable, non-deleted xlinks are matched by item id among the xlinked children
            // instead of by reference.
            return ciChild.Xlinked && ciChild.Xlink.Writable && !ciChild.Deleted;
        }

        TreeChangedNode GetCheckedInXlinkChangedChild(
            TreeChangedNode wkNode,
            TreeChangedNode ciChild)
        {
            foreach (TreeChangedNode itemx in wkNode.Children)
            {
                if (itemx.Xlinked && !itemx.Deleted)
                {
                    if (itemx.ItemId.Equals(ciChild.ItemId))
                        return itemx;
                }
            }
            return null;
        }

        TreeChangedNode GetNodeForPath(string cmPath)
        {
            return TreeWalker.GetNodeForPath(cmPath, mTreeChangedNode) as TreeChangedNode;
        }

        /// <summary>
        /// Set when the whole changes tree is left empty; read through IsCleanAllNeeded.
        /// </summary>
        bool mbCleanAll;
        TreeChangedNode mTreeChangedNode;
        TransformerRuleCache mRulesCache;

        ChangedTreeCleaner mCleaner;
   }
}
