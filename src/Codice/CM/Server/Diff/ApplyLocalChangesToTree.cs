/*
 * Builds a copy of a tree whose nodes are changed nodes, marks it checked out when the changes say
 * so, and applies the given change tree onto that copy through ChangedTreeApplier. With no
 * changes, the input tree is returned as is. A failure while applying is rethrown unchanged for
 * full trees. For pruned trees it is logged and replaced by a CmException with a fixed key.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.LogWrapper;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Diff
{
    internal static class ApplyLocalChangesToTree
    {
        internal static TreeNode ApplyChanges(
            TreeNode tree,
            TreeChangedNode changes,
            bool bPrunedTrees)
        {
            // Null changes return the caller's own tree, not a copy, so callers must not assume a
            // fresh tree in that case.
            if (changes == null)
                return tree;

            TreeOperations diffTreeOperations = new TreeOperations(new NodeCreator());

            // The copy is built through the NodeCreator below, so its nodes are TreeChangedNode
            // instances that the applier can mark.
            Common.Tree.TreeNode localChangesTree = diffTreeOperations.BuildChangedNode(tree);

            try
            {
                if (changes.CheckedOut)
                    diffTreeOperations.CheckoutNode(localChangesTree);

                ChangedTreeApplier changedTreeApplier = new ChangedTreeApplier(
                    diffTreeOperations, true);

                changedTreeApplier.ApplyChanges(localChangesTree, changes);

                return localChangesTree;
            }
            catch (System.Exception ex)
            {
                // For full trees the original exception propagates with its own stack.
                if (!bPrunedTrees)
                    throw;

                mLog.ErrorFormat(
                    "The local changes cannot be applied, due presumably to the " +
                    "security permissions. Error: {0}",
                    ex.Message);

                mLog.DebugFormat("StackTrace: {0}{1}", System.Environment.NewLine, ex.StackTrace);

                throw new CmException("PRUNED_DIFF_LOCAL_CHGS_CANNOT_BE_APPLIED");
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Diff");

        /// <summary>
        /// Makes each new node a TreeChangedNode with Normal status. It copies name, revision, file
        /// system protection and any xlink from the source node.
        /// </summary>
        class NodeCreator : TreeOperations.INodeCreator
        {
            Codice.CM.Common.Tree.TreeNode TreeOperations.INodeCreator.InstanceNode(TreeNode node)
            {
                TreeChangedNode newNode = new TreeChangedNode(
                    node.Name,
                    node.RevInfo,
                    TreeNodeStatus.Normal);

                newNode.ItemFSProtection = node.ItemFSProtection;

                // The xlink test comes first, so a node that is both an xlink node and a
                // ChangedNode takes its xlink from XlinkTreeNode.GetXlink.
                if (XlinkTreeNode.IsXlinkNode(node))
                {
                    newNode.Xlink = XlinkTreeNode.GetXlink(node);
                    return newNode;
                }

                if (node is ChangedNode)
                {
                    newNode.Xlink = ((ChangedNode)node).Xlink;
                    return newNode;
                }

                return newNode;
            }
        }
    }
}
