/*
 * Copies a target tree into a partial tree, guided by a classifier built from a parent tree. A
 * node the classifier marks as a reference becomes a ReferenceTreeNode with only name, revision
 * id, protection and revision type. Other nodes are copied with their revision info and keep any
 * xlink. A node's children are copied only when it has children and the classifier says they are
 * needed.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Server.PartialTrees;

namespace Codice.CM.Server
{
    public static class PartialTreesBuilder
    {
        public static TreeNode GetPartialTree(
            TreeNode parentTree, TreeNode targetTree)
        {
            // A null target gives null without building a classifier.
            if (targetTree == null)
                return null;

            NodeClassifier classifier = NodeClassifier.Build(parentTree);

            return BuildPartialTree(targetTree, classifier);
        }

        static TreeNode BuildPartialTree(
            TreeNode targetTree, NodeClassifier classifier)
        {
            // The two stacks move in lockstep: each pair of pops yields a source node and the copy
            // that receives its children.
            Stack<TreeNode> stackNormal = new Stack<TreeNode>();
            Stack<TreeNode> stackResult = new Stack<TreeNode>();

            TreeNode result = BuildResultNode(targetTree, classifier);

            if (!targetTree.HasChildren || !classifier.AreChildrenNeeded(targetTree))
                return result;

            stackNormal.Push(targetTree);
            stackResult.Push(result);

            while (stackNormal.Count > 0)
            {
                TreeNode nodeNormal = stackNormal.Pop();
                TreeNode nodeResult = stackResult.Pop();

                // Children are added to each copy in source order, although sibling subtrees are
                // then expanded last-pushed first.
                foreach (TreeNode node in nodeNormal.Children)
                {
                    TreeNode resultNode = BuildResultNode(node, classifier);

                    nodeResult.AddChildWithoutChecks(resultNode);

                    if (node.HasChildren && classifier.AreChildrenNeeded(node))
                    {
                        stackNormal.Push(node);
                        stackResult.Push(resultNode);
                    }
                }
            }

            return result;
        }

        static TreeNode BuildResultNode(
            TreeNode node, NodeClassifier classifier)
        {
            if (classifier.IsReference(node))
                return BuildReferenceNode(node);

            return BuildNormalNode(node);
        }

        static TreeNode BuildNormalNode(
            TreeNode node)
        {
            TreeNode result = new TreeNode(
                node.Name,
                node.RevInfo,
                node.ItemFSProtection);

            // An xlink node is wrapped again with its xlink so the copy keeps it.
            if (!XlinkTreeNode.IsXlinkNode(node))
                return result;

            return new XlinkTreeNode(result, XlinkTreeNode.GetXlink(node));
        }

        /// <summary>
        /// Expects node.RevInfo to be non-null.
        /// </summary>
        static TreeNode BuildReferenceNode(
            TreeNode node)
        {
            return new ReferenceTreeNode(
                node.Name,
                node.RevInfo.Id,
                node.ItemFSProtection,
                node.RevInfo.Type);
        }
    }
}
