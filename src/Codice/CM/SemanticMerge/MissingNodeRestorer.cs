/*
 * Restores parent branches that are absent from a tree being edited, copying them from either the
 * base tree or the source tree. The caller's TreeNodeFinder decides what is absent.
 * MissingTreeNodeFinder supplies the chain of absent nodes below the nearest present ancestor, and
 * TreeOperations inserts them one under another. Each inserted node is reported back as an Added
 * difference.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;

using Codice.Client.Common;

namespace Codice.CM.SemanticMerge
{
    class MissingNodeRestorer
    {
        /// <summary>
        /// Added is never null; an empty list means nothing was restored.
        /// </summary>
        internal class RestoreResult
        {
            internal List<Difference> Added;

            internal RestoreResult()
            {
                Added = new List<Difference>();
            }
        }

        internal MissingNodeRestorer(
            Tree.TreeNode baseTree,
            Tree.TreeNode srcTree)
        {
            // A null tree leaves its finder null, and restoring from that side then returns an
            // empty result.
            mBaseMissingFinder = baseTree == null ?
                null : new MissingTreeNodeFinder(baseTree);

            mSourceMissingFinder = srcTree == null ?
                null : new MissingTreeNodeFinder(srcTree);
        }

        internal RestoreResult AddMissingNodesFromAncestor(
            TreeOperations treeOperations,
            TreeNodeFinder resultNodeFinder,
            Tree.TreeNode resultTree,
            long nodeIdToCheck)
        {
            return AddMissingNodes(
                mBaseMissingFinder,
                treeOperations,
                resultNodeFinder,
                resultTree,
                nodeIdToCheck,
                false);
        }

        internal RestoreResult AddMissingNodesFromSource(
            TreeOperations treeOperations,
            TreeNodeFinder resultNodeFinder,
            Tree.TreeNode resultTree,
            long nodeIdToCheck)
        {
            return AddMissingNodes(
                mSourceMissingFinder,
                treeOperations,
                resultNodeFinder,
                resultTree,
                nodeIdToCheck,
                true);
        }

        RestoreResult AddMissingNodes(
            MissingTreeNodeFinder missingFinder,
            TreeOperations treeOperations,
            TreeNodeFinder resultNodeFinder,
            Tree.TreeNode resultTree,
            long nodeIdToCheck,
            bool bOperationsToApply)
        {
            RestoreResult ret = new RestoreResult();

            if (missingFinder == null)
                return ret;

            // A node already in the result needs nothing restored.
            if (resultNodeFinder.ContainsNode(nodeIdToCheck))
                return ret;

            long resultCommonNodeId;
            int position;
            List<Tree.TreeNode> missingInTree = missingFinder.GetMissingNodes(
                resultNodeFinder, nodeIdToCheck, out resultCommonNodeId, out position);

            // Insertion starts at the nearest ancestor present in result. After each insert,
            // commonNode and resultCommonNodeId move to the node just added, so the next missing
            // node nests under it. For A present with B and C missing, B goes under A and then C
            // under B, both at the same position value and reported with those parent ids.
            Tree.TreeNode commonNode = treeOperations.FindNode(resultTree, resultCommonNodeId);

            foreach (Tree.TreeNode missingNode in missingInTree)
            {
                commonNode = treeOperations.AddMissingNode(
                    missingNode,
                    commonNode, position);

                ret.Added.Add(
                    DiffResult.CreateDiffAdded(missingNode.Declaration, resultCommonNodeId, position));

                resultCommonNodeId = commonNode.Declaration.Id;
            }
            return ret;
        }

        MissingTreeNodeFinder mSourceMissingFinder = null;
        MissingTreeNodeFinder mBaseMissingFinder = null;
    }
}
