/*
 * Pairs child nodes purely by declaration id; DiffTree uses this when the two root ids agree. Diff
 * gives the children of both nodes to IdMatchesSearcher, which records pairs in the shared
 * differences cache. The source children it leaves become deleted and the destination children it
 * leaves become added. GetMatchingNode applies the same id rule to candidates from other scopes.
 */
using System.Collections.Generic;

using Codice.Tree;
using static Codice.CM.SemanticMerge.TextComparer;

namespace Codice.CM.SemanticMerge
{
    internal class IdDiffNode : DiffNode
    {
        /// <summary>
        /// Returns the first candidate with the added node's id, or null; addedList, settings and
        /// formatter are not used.
        /// </summary>
        internal override TreeNode GetMatchingNode(TreeNode added, List<TreeNode> deletedCandidatesList, List<TreeNode> addedList,
            Settings textSettings, IFormatter formatter)
        {
            foreach (TreeNode deleted in deletedCandidatesList)
                if (deleted.Declaration.Id == added.Declaration.Id)
                    return deleted;
            return null;
        }

        protected override void Diff(TreeNode srcNode, TreeNode dstNode, Settings textSettings,
            IFormatter formatter, out IList<TreeNode> deletedNodes, out IList<TreeNode> addedNodes)
        {
            // Destination children form the candidate pool searched for each source child.
            IdNodesCache idDeletedNodesList = new IdNodesCache(dstNode.Children);
            IdMatchesSearcher idMatchesSearcher = new IdMatchesSearcher(mDifferencesCache);
            idMatchesSearcher.FindIdMatches(srcNode.Children, idDeletedNodesList, srcNode, dstNode,
                textSettings, formatter);
            deletedNodes = idMatchesSearcher.GetRemainingSrcNodes();
            addedNodes = idMatchesSearcher.GetRemainingDstNodes();
        }
    }
}
