using System.Collections.Generic;

using Codice.Tree;
using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Search all the possible types of conflicts caused by a cycle generated while moving 
    /// containers (classes and namespaces). For instance:
    ///     class A;
    ///     class B : A;
    ///
    ///     B is added to the source, and A is added to destination. Later, A is moved into B and B is moved into A.
    ///     When SemanticMerge tries to applied the B moved to A first, there's a cycle, because B was added after A.
    ///     The way SemanticMerge solves this is by moving A into B after applying all the moves.
    /// </summary>
    internal class CycleMoveConflictsSearcher
    {
        internal CycleMoveConflictsSearcher(SemanticMergeResult mergeResult)
        {
            mMergeResult = mergeResult;
        }

        internal void FindCycleMoveConflicts(
            DiffResult srcDiffs,
            DiffResult dstDiffs,
            TreeNode srcTree,
            TreeNode dstTree)
        {
            // A cycle needs a move on each side, so with either side empty there is nothing to
            // check and no caches are built.
            if (dstDiffs.Moved.Count == 0 || srcDiffs.Moved.Count == 0)
                return;

            InitializeSearcher(srcDiffs, dstDiffs, srcTree, dstTree);

            FindCycleMoveConflicts(srcDiffs.Moved, dstDiffs.Moved);

            // Caches hold whole trees and are released once the search ends; the searcher builds
            // them again on the next call.
            CleanSearcher();
        }

        void InitializeSearcher(
            DiffResult srcDiffs,
            DiffResult dstDiffs,
            TreeNode srcTree,
            TreeNode dstTree)
        {
            mSrcParentNodeCache = new ParentNodeCache(srcTree);
            mDstParentNodeCache = new ParentNodeCache(dstTree);

            mSrcMovedItemCache = new MovedItemCache(srcDiffs.Moved);
            mDstMovedItemCache = new MovedItemCache(dstDiffs.Moved);
        }

        void CleanSearcher()
        {
            mSrcParentNodeCache = null;
            mDstParentNodeCache = null;

            mSrcMovedItemCache = null;
            mDstMovedItemCache = null;
        }

        void FindCycleMoveConflicts(
            IList<Difference> srcMoves,
            IList<Difference> dstMoves)
        {
            // Compares every pair of source and dst moves, so the cost grows with the product of
            // both move counts.
            foreach (DiffMoved srcMove in srcMoves)
            {
                if (!IsPossibleContainCycle(srcMove.Declaration))
                    continue;

                foreach (DiffMoved dstMove in dstMoves)
                {
                    if (!IsPossibleContainCycle(dstMove.Declaration))
                        continue;

                    if (srcMove.Declaration.Id == dstMove.Declaration.Id)
                        continue;

                    // A cycle exists when each side moved its declaration under the other's: dst
                    // puts dstMove's item under srcMove's, and src does the reverse.
                    if (!mDstParentNodeCache.IsNodeUnderFolder(dstMove.Declaration.Id, srcMove.Declaration.Id))
                        continue;

                    if (!mSrcParentNodeCache.IsNodeUnderFolder(srcMove.Declaration.Id, dstMove.Declaration.Id))
                        continue;

                    bool cycleBroken = IsCycleBroken(srcMove, dstMove);

                    // In some cases a destination parent node (where the node to apply the move must be moved to) is moved in the source with
                    // a node that leads to a cycle. For instance:

                    // In the source, A is moved to the root and child non ordered classes (B, C, D, E),
                    // In the destination, child non ordered classes (B, C, D, E) are moved to A.

                    // Even being not an actual cycle, as the end of the cycle (A) has its parents modified (moved to the root), we can 
                    // escape of this cycle considering it already solved. 
                    if (cycleBroken)
                        continue;

                    CreateCycleMoveConflict(srcMove, dstMove);
                }
            }
        }

        /// <summary>
        /// Only namespaces and types can contain other declarations, so only they can form a move
        /// cycle.
        /// </summary>
        static bool IsPossibleContainCycle(Declaration declaration)
        {
            return declaration is NamespaceDeclaration ||
                   declaration is TypeDeclaration;
        }

        /// <summary>
        /// Checks both directions; the cycle counts as broken if, on either side, some parent
        /// between the two nodes was moved by the other branch entirely outside the cycle.
        /// </summary>
        bool IsCycleBroken(DiffMoved srcMove, DiffMoved dstMove)
        {
            IList<long> srcRelativeParents = mSrcParentNodeCache.GetItemRelativeParents(
                srcMove.Declaration.Id, dstMove.Declaration.Id);

            if (IsRelativeParentMoveOutside(srcRelativeParents, mDstMovedItemCache,  
                srcMove.Declaration.Id, mDstParentNodeCache))
                return true;

            IList<long> dstRelativeParents = mDstParentNodeCache.GetItemRelativeParents(
                dstMove.Declaration.Id, srcMove.Declaration.Id);

            return IsRelativeParentMoveOutside(dstRelativeParents, mSrcMovedItemCache, 
                dstMove.Declaration.Id, mSrcParentNodeCache);
        }

        bool IsRelativeParentMoveOutside(
            IList<long> relativeParents,
            MovedItemCache movedItems,
            long parentId,
            ParentNodeCache parentsCache)
        {
            if (relativeParents == null || relativeParents.Count == 0)
                return false;

            foreach (long relativeParentId in relativeParents)
            {
                IList<DiffMoved> diffMoveds = movedItems.GetDirectoryMoves(relativeParentId);
                if (diffMoveds == null || diffMoveds.Count == 0)
                    continue;

                // A parent counts as moved outside only when none of its moves land under
                // parentId; one move inside keeps the cycle.
                bool allMovedOutside = true;
                foreach(DiffMoved diffMoved in diffMoveds)
                {
                    if (!parentsCache.IsNodeUnderFolder(diffMoved.ParentId, parentId))
                        continue;

                    allMovedOutside = false;
                    break;
                }

                if (allMovedOutside)
                    return true;
            }

            return false;
        }

        void CreateCycleMoveConflict(DiffMoved srcMove, DiffMoved dstMove)
        {
            mMergeResult.AddConflict(new CycleMovedConflict(srcMove, dstMove), mMergeResult.CycleMoved);
        }

        SemanticMergeResult mMergeResult;
        ParentNodeCache mSrcParentNodeCache;
        ParentNodeCache mDstParentNodeCache;
        MovedItemCache mSrcMovedItemCache;
        MovedItemCache mDstMovedItemCache;

        /// <summary>
        /// Groups moves by declaration id, keeping only containers, and builds the map on first
        /// use.
        /// </summary>
        class MovedItemCache
        {
            internal MovedItemCache(IList<Difference> moves)
            {
                mMoves = moves;
            }

            internal IList<DiffMoved> GetDirectoryMoves(long itemId)
            {
                Initialize();

                IList<DiffMoved> movedItem;
                if (mItemMovedById.TryGetValue(itemId, out movedItem))
                    return movedItem;

                return null;
            }

            /// <summary>
            /// Deferred so the map is built only if a parent check is actually reached.
            /// </summary>
            void Initialize()
            {
                if (mItemMovedById != null)
                    return;

                mItemMovedById = new Dictionary<long, IList<DiffMoved>>();

                foreach (DiffMoved item in mMoves)
                {
                    if (!IsPossibleContainCycle(item.Declaration))
                        continue;

                    IList<DiffMoved> movedItems;
                    if (!mItemMovedById.TryGetValue(item.Declaration.Id, out movedItems))
                    {
                        movedItems = new List<DiffMoved>();
                        mItemMovedById.Add(item.Declaration.Id, movedItems);
                    }
            
                    movedItems.Add(item);
                }
            }

            IList<Difference> mMoves;
            Dictionary<long, IList<DiffMoved>> mItemMovedById;
        }
    }
}
