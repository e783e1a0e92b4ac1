/*
 * Pairs nodes still listed as added with deleted nodes of the same type and identifier. Each pair
 * becomes a modification plus either a position move under a shared parent or a parent-changed
 * move. For each added node the eligible deleted candidates are collected; a single candidate is
 * taken directly, and among several the one whose declaration changed least is picked. MatchNodes
 * then records the pair in the shared DifferenceNodesCache and removes both nodes from its added
 * and deleted sets, which PositionMovesSearcher reads afterwards.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    internal class BestSameNameSearcher
    {
        internal BestSameNameSearcher(
            ManualMatches manualMatches,
            DifferenceNodesCache diffCache,
            DeclarationModificationMeasurer declarationModificationMeasurer)
        {
            mManualMatches = manualMatches;
            mDifferencesCache = diffCache;
            mDeclarationModificationMeasurer = declarationModificationMeasurer;
            mMovedSearcher = new PositionMovesSearcher(mDifferencesCache);
        }

        internal void FindBestSameName(TextComparer.Settings textSettings, IFormatter formatter)
        {
            // A copy is walked because MatchNodes removes entries from the cache's added set
            // during the loop.
            List<TreeNode> addedNodes = new List<TreeNode>(mDifferencesCache.GetAdded());
            for (int i = addedNodes.Count - 1; i >= 0; i--)
            {
                TreeNode addedNode = addedNodes[i];

                TreeNode sameNameNode = GetBestSameNameNode(addedNode);

                if (sameNameNode == null)
                    continue;

                MatchNodes(sameNameNode, addedNode, textSettings, formatter);
            }
        }

        TreeNode GetBestSameNameNode(TreeNode added)
        {
            List<TreeNode> candidates = GetCandidatesForBestSameName(added);

            if (candidates.Count == 0)
                return null;

            // A lone candidate is taken without measuring how much its declaration changed.
            if (candidates.Count == 1)
                return candidates[0];

            return BestHeaderNode(added, candidates);
        }

        List<TreeNode> GetCandidatesForBestSameName(TreeNode added)
        {
            List<TreeNode> sameNameNodes = new List<TreeNode>();
            foreach (TreeNode deleted in mDifferencesCache.GetDeleted())
            {
                if (mManualMatches.IsManualUnmatchedNode(deleted, added))
                    continue;

                if (!DeclarationComparer.EqualsType(deleted.Declaration, added.Declaration))
                    continue;

                if (deleted.Declaration.Identifier != added.Declaration.Identifier)
                    continue;

                // Candidates of restricted kinds in another file are dropped here by
                // MovedCandidateChecker.
                if (!MovedCandidateChecker.CanBeMoved(deleted, added))
                    continue;

                sameNameNodes.Add(deleted);
            }

            return sameNameNodes;
        }

        TreeNode BestHeaderNode(
            TreeNode added,
            List<TreeNode> candidates)
        {
            TreeNode candidateMatchingNode = null;
            // The threshold starts at 1.0 and drops to each better score. With candidates scoring
            // 0.6 and 0.2 the second wins. If every candidate scores 1.0 or more, the result is
            // null and the added node stays unmatched.
            double minAllowedChangesPerUnit = MAX_ALLOWED_CHANGES_PER_UNIT;

            foreach(TreeNode candidate in candidates)
            {
                double diff = mDeclarationModificationMeasurer.GetChangesPerUnit(
                    candidate.Declaration, added.Declaration, minAllowedChangesPerUnit);

                if (diff >= minAllowedChangesPerUnit)
                    continue;

                candidateMatchingNode = candidate;
                minAllowedChangesPerUnit = diff;

                if (minAllowedChangesPerUnit == 0.0)
                    break;
            }

            return candidateMatchingNode;
        }

        void MatchNodes(
            TreeNode deletedNode,
            TreeNode addedNode,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            ModifiedNodesSearcher modifiedSearcher = new ModifiedNodesSearcher(
                mManualMatches, mDifferencesCache, mDeclarationModificationMeasurer);

            // The modification is recorded before the added node takes the deleted node's id.
            modifiedSearcher.AddNodeModified(
                deletedNode, addedNode, textSettings, formatter);

            // set deleted id to added node
            addedNode.Declaration.Id = deletedNode.Declaration.Id;

            TreeNode deletedParentNode = mDifferencesCache.GetDeletedParentNode(deletedNode);
            TreeNode addedParentNode = mDifferencesCache.GetAddedParentNode(addedNode);

            // Parents with the same id mean the node stayed in the same scope, so only its
            // position may have changed.
            if (deletedParentNode.Declaration.Id == addedParentNode.Declaration.Id)
            {
                // Both nodes leave the added and deleted sets before FindPositionMoves reads those
                // sets, so the pair just matched is not considered again.
                mDifferencesCache.RemoveAdded(addedNode);
                mDifferencesCache.RemoveDeleted(deletedNode);

                FindPositionMoves(deletedParentNode, addedParentNode, textSettings, formatter);
                return;
            }

            // Otherwise the move is recorded as ParentChanged with both parents, and the pair
            // leaves the cache afterwards.
            AddMovedOutOfScope(
                deletedNode, addedNode, deletedParentNode, addedParentNode);

            mDifferencesCache.RemoveAdded(addedNode);
            mDifferencesCache.RemoveDeleted(deletedNode);
        }

        void FindPositionMoves(
            TreeNode deletedParent,
            TreeNode addedParent,
            TextComparer.Settings textSettings,
            IFormatter formatter)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.DiffNode_FindPositionMoves);

            mMovedSearcher.FindMoves(
                mDifferencesCache.GetDeleted(),
                mDifferencesCache.GetAdded(),
                deletedParent, addedParent, textSettings, formatter);

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.DiffNode_FindPositionMoves);
        }

        void AddMovedOutOfScope(
            TreeNode deletedNode,
            TreeNode addedNode,
            TreeNode deletedParent,
            TreeNode addedParent)
        {
            mDifferencesCache.AddMoved(
                MovedType.ParentChanged,
                addedNode,
                addedParent,
                deletedNode,
                deletedParent);

            RemoveMovedChildren(addedNode);
        }

        /// <summary>
        /// Walks every descendant of the moved node and removes any move recorded for it, so the
        /// subtree is reported only through its root's move.
        /// </summary>
        void RemoveMovedChildren(TreeNode movedNode)
        {
            if (!movedNode.HasChildren)
                return;

            foreach(TreeNode child in movedNode.Children)
            {
                mDifferencesCache.RemoveMoved(child);
                RemoveMovedChildren(child);
            }
        }

        DifferenceNodesCache mDifferencesCache;
        ManualMatches mManualMatches;
        DeclarationModificationMeasurer mDeclarationModificationMeasurer;
        PositionMovesSearcher mMovedSearcher;

        const double MAX_ALLOWED_CHANGES_PER_UNIT = 1.0;
    }
}
