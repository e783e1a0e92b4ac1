/*
 * Detects cycle-move conflicts, where the source moved directory S under directory D while the
 * destination moved D under S, so applying both would nest each directory inside the other. It
 * builds parent caches for both trees and per-item indexes of directory moves, then compares every
 * source directory move with every destination directory move. A pair is dropped when a relative
 * parent on one side was moved by the other side to a place outside the moved item, which breaks
 * the cycle. The caches live for one call and CleanSearcher releases them.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    internal class CycleMoveConflictsSearcher
    {
        internal CycleMoveConflictsSearcher(MergeTreeResult result)
        {
            mResult = result;
        }

        internal void FindCycleMoveConflicts(
            DiffTree srcDiffs,
            DiffTree dstDiffs,
            TreeNode srcTree,
            TreeNode dstTree)
        {
            // A cycle needs a move on each side.
            if ((dstDiffs.GetMoved().Count == 0) ||
                (srcDiffs.GetMoved().Count == 0))
            {
                return;
            }

            InitializeSearcher(srcDiffs, dstDiffs, srcTree, dstTree);

            // Cloned so the search iterates over its own copies of the move lists.
            DifferenceArray srcMoves = srcDiffs.GetMoved().Clone();
            DifferenceArray dstMoves = dstDiffs.GetMoved().Clone();

            FindCycleMoveConflicts(srcMoves, dstMoves);

            // Releases the tree caches so the instance does not keep tree data after the search.
            CleanSearcher();
        }

        void InitializeSearcher(DiffTree srcDiffs, DiffTree dstDiffs,
            TreeNode srcTree, TreeNode dstTree)
        {
            mSrcParentsCache = new ParentItemCache(srcTree);
            mDstParentsCache = new ParentItemCache(dstTree);
            mSrcMovedDirs = new MovedDirectoriesCache(srcDiffs.GetMoved());
            mDstMovedDirs = new MovedDirectoriesCache(dstDiffs.GetMoved());
        }

        void CleanSearcher()
        {
            mSrcParentsCache = null;
            mDstParentsCache = null;
            mSrcMovedDirs = null;
            mDstMovedDirs = null;
        }

        void FindCycleMoveConflicts(DifferenceArray srcMoves, DifferenceArray dstMoves)
        {
            foreach (DiffMoved srcMove in srcMoves)
            {
                if (!srcMove.IsDirectory)
                    continue;

                foreach (DiffMoved dstMove in dstMoves)
                {
                    if (!dstMove.IsDirectory)
                        continue;

                    // The same directory moved on both sides is not a cycle.
                    if (srcMove.ItemId.Equals(dstMove.ItemId))
                        continue;

                    // Keeps only pairs where, in the destination tree, the destination-moved
                    // directory sits under the source-moved one, and, in the source tree, the
                    // reverse holds.
                    if (!mDstParentsCache.IsItemUnderFolder(
                            dstMove.Path, dstMove.ItemId, srcMove.ItemId))
                    {
                        continue;
                    }

                    if (!mSrcParentsCache.IsItemUnderFolder(
                            srcMove.Path, srcMove.ItemId, dstMove.ItemId))
                    {
                        continue;
                    }

                    if (IsCycleBroken(srcMove, dstMove))
                        continue;

                    CreateCycleMoveConflict(srcMove, dstMove);
                }
            }
        }

        /// <summary>
        /// Checks the source-side relative parents against destination moves, then the
        /// destination-side ones against source moves; either one can break the cycle.
        /// </summary>
        bool IsCycleBroken(DiffMoved srcMove, DiffMoved dstMove)
        {
            IList<object> srcRelativeParents = mSrcParentsCache.GetItemRelativeParents(
                srcMove.Path, srcMove.ItemId, dstMove.ItemId);

            if (IsRelativeParentMoveOutside(
                    srcRelativeParents, mDstMovedDirs,
                    srcMove.ItemId, mDstParentsCache))
            {
                return true;
            }

            IList<object> dstRelativeParents = mDstParentsCache.GetItemRelativeParents(
                dstMove.Path, dstMove.ItemId, srcMove.ItemId);

            return IsRelativeParentMoveOutside(
                    dstRelativeParents, mSrcMovedDirs,
                    dstMove.ItemId, mSrcParentsCache);
        }

        /// <summary>
        /// Returns true when some relative parent was moved by the other side and none of its moves
        /// has a new parent under parentId in that side's tree. Example: relative parent P moved
        /// once to X; if X is not under parentId the cycle is broken.
        /// </summary>
        bool IsRelativeParentMoveOutside(
            IList<object> relativeParents,
            MovedDirectoriesCache movedDirs,
            object parentId,
            ParentItemCache parentsCache)
        {
            if (relativeParents == null || relativeParents.Count == 0)
                return false;

            foreach (object relativeParent in relativeParents)
            {
                IList<DiffMoved> relParenMoves =
                    movedDirs.GetDirectoryMoves(relativeParent);

                if (relParenMoves == null || relParenMoves.Count == 0)
                    continue;

                // Stays true only if every move of this relative parent lands outside parentId.
                bool bMoveParentItemIsParentOfMoveItem = true;

                foreach (DiffMoved relParenMove in relParenMoves)
                {
                    if (parentsCache.IsItemUnderFolder(
                            relParenMove.DstParentItemId, parentId))
                    {
                        bMoveParentItemIsParentOfMoveItem = false;
                        break;
                    }
                }

                if (bMoveParentItemIsParentOfMoveItem)
                    return true;
            }

            return false;
        }

        void CreateCycleMoveConflict(DiffMoved srcMove, DiffMoved dstMove)
        {
            // Deduplicated through CycleMoveConflict.Equals.
            ConflictListOperations.AddConflict(
                mResult.CyleMoveConflicts,
                new CycleMoveConflict(srcMove, dstMove));
        }

        MergeTreeResult mResult;

        ParentItemCache mSrcParentsCache;
        ParentItemCache mDstParentsCache;

        MovedDirectoriesCache mSrcMovedDirs;
        MovedDirectoriesCache mDstMovedDirs;

        /// <summary>
        /// Groups directory moves by item id on the first lookup and ignores file moves;
        /// GetDirectoryMoves returns null for an item with no directory move.
        /// </summary>
        class MovedDirectoriesCache
        {
            DifferenceArray mMoves;
            Dictionary<object, IList<DiffMoved>> mDirMovedByItem;

            internal MovedDirectoriesCache(DifferenceArray moves)
            {
                mMoves = moves;
            }

            internal IList<DiffMoved> GetDirectoryMoves(object itemId)
            {
                Initialize();

                IList<DiffMoved> result;
                if (mDirMovedByItem.TryGetValue(itemId, out result))
                    return result;

                return null;
            }

            void Initialize()
            {
                // The index is built on the first call only.
                if (mDirMovedByItem != null)
                    return;

                mDirMovedByItem = new Dictionary<object, IList<DiffMoved>>();

                foreach (DiffMoved move in mMoves)
                {
                    if (!move.IsDirectory)
                        continue;

                    IList<DiffMoved> moves;
                    if (!mDirMovedByItem.TryGetValue(move.ItemId, out moves))
                    {
                        moves = new List<DiffMoved>();
                        mDirMovedByItem.Add(move.ItemId, moves);
                    }

                    moves.Add(move);
                }
            }
        }
    }
}
