/*
 * Records the user's manual pairings and unpairings between source and destination declarations,
 * plus the destination parent chosen for each, and resolves them to nodes of the destination tree.
 * A match maps one source declaration to one destination declaration. An unmatch maps a source
 * declaration to a list of destination declarations it must not pair with. Adding a match removes
 * that pair from the unmatches, and adding an unmatch drops the source's match. Lookups go by
 * declaration key, then find the destination node by id with TreeNodeFinder.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class ManualMatches
    {
        public ManualMatches(TreeNode dstTree)
        {
            mDstTree = dstTree;
        }

        public bool HasManualMatches()
        {
            return mManualMatches.Count > 0;
        }

        public bool HasManualUnmatches()
        {
            return mManualUnmatches.Count > 0;
        }

        public void AddManualMatchedNode(
            Declaration srcDeclaration, Declaration dstDeclaration, long dstParentNodeId)
        {
            // Dictionary.Add throws if this source declaration already has a match.
            mManualMatches.Add(srcDeclaration, dstDeclaration);
            RemoveManualUnmatchedNode(srcDeclaration, dstDeclaration);
            SaveParentNode(dstDeclaration, dstParentNodeId);
        }

        internal void AddManualUnmatchedNode(
            Declaration srcDeclaration, Declaration dstDeclaration, long dstParentNodeId)
        {
            // Gives the destination declaration a fresh id from Sequencer, so id equality checks
            // elsewhere no longer treat the pair as one declaration.
            dstDeclaration.Id = Sequencer.Get().GeId();

            SaveManualUnmatchedNode(srcDeclaration, dstDeclaration);
            // Remove is a no-op when the source has no match.
            mManualMatches.Remove(srcDeclaration);

            SaveParentNode(dstDeclaration, dstParentNodeId);
        }

        internal TreeNode GetManualMatchedNode(TreeNode nodeToFind)
        {
            if (mManualMatches.Count == 0)
                return null;

            Declaration value = GetValue(nodeToFind.Declaration, mManualMatches);

            if (value == null)
                return null;

            // Resolved by id in the destination tree, so the node found follows the stored
            // declaration's current id.
            return FindNode(value.Id);
        }

        /// <summary>
        /// True only if dstNode's declaration id equals the id of some declaration unmatched from
        /// srcNode's declaration.
        /// </summary>
        internal bool IsManualUnmatchedNode(TreeNode srcNode, TreeNode dstNode)
        {
            if (mManualUnmatches.Count == 0)
                return false;

            List<Declaration> dstDeclarationList;
            if (!mManualUnmatches.TryGetValue(srcNode.Declaration,
                    out dstDeclarationList))
                return false;

            return IsContained(dstNode.Declaration, dstDeclarationList);
        }

        /// <summary>
        /// Returns the parent recorded when the declaration was matched or unmatched, or null if
        /// none was recorded.
        /// </summary>
        internal TreeNode GetParentNode(TreeNode node)
        {
            Declaration parentDeclaration = GetValue(
                node.Declaration, mParentNodes);

            if (parentDeclaration == null)
                return null;

            return FindNode(parentDeclaration.Id);
        }

        Declaration GetValue(
            Declaration nodeToFind, Dictionary<Declaration, Declaration> nodes)
        {
            Declaration matchedDeclaration;
            if (!nodes.TryGetValue(
                    nodeToFind, out matchedDeclaration))
                return null;

            return matchedDeclaration;
        }

        TreeNode FindNode(long nodeId)
        {
            // An id of -1 yields null without searching the tree.
            if (nodeId == -1L)
                return null;

            return TreeNodeFinder.FindNode(nodeId, mDstTree);
        }

        bool IsContained(Declaration declaration, List<Declaration> dstDeclarationList)
        {
            foreach (Declaration added in dstDeclarationList)
                if (added.Id == declaration.Id)
                    return true;
            return false;
        }

        void SaveManualUnmatchedNode(
            Declaration srcDeclaration, Declaration dstDeclaration)
        {
            List<Declaration> dstDeclarationList;
            if (mManualUnmatches.TryGetValue(srcDeclaration, out dstDeclarationList))
            {
                // No duplicate check; the same declaration can be appended twice.
                dstDeclarationList.Add(dstDeclaration);
                return;
            }

            dstDeclarationList = new List<Declaration>() { dstDeclaration };
            mManualUnmatches.Add(srcDeclaration, dstDeclarationList);
        }

        void RemoveManualUnmatchedNode(
            Declaration srcDeclaration, Declaration dstDeclaration)
        {
            if (!mManualUnmatches.ContainsKey(srcDeclaration))
                return;

            // List.Remove drops one occurrence by the declaration's equality; the key goes once
            // its list is empty.
            mManualUnmatches[srcDeclaration].Remove(dstDeclaration);

            if (mManualUnmatches[srcDeclaration].Count > 0)
                return;

            mManualUnmatches.Remove(srcDeclaration);
        }

        void SaveParentNode(Declaration dstDeclaration, long dstParentNodeId)
        {
            // The first parent recorded for a declaration is kept; later calls do not replace it.
            if (mParentNodes.ContainsKey(dstDeclaration))
                return;

            // dstParentNodeId must name a node of the destination tree. For -1, FindNode returns
            // null and reading Declaration on it throws.
            mParentNodes.Add(dstDeclaration, FindNode(dstParentNodeId).Declaration);
        }

        TreeNode mDstTree;

        Dictionary<Declaration, Declaration> mManualMatches = new Dictionary<Declaration, Declaration>();
        Dictionary<Declaration, List<Declaration>> mManualUnmatches = new Dictionary<Declaration, List<Declaration>>();

        /// <summary>
        /// Maps a destination declaration to the declaration of the parent node chosen for it.
        /// </summary>
        Dictionary<Declaration, Declaration> mParentNodes = new Dictionary<Declaration, Declaration>();
    }
}
