/*
 * Indexes pending adds and moves so that merge dependency checks can find the add or move for a
 * given parent item and item name. Adds are keyed by parent id and by item id, and moves by source
 * parent id and by destination parent id. Name lookups go through FSComparer, so names compare by
 * its file system rules. AddMove and UpdateMoveWithTmps change the indexes after construction.
 */
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge.Dependencies
{
    internal class OperationsCache
    {
        /// <summary>
        /// foreach casts every element, so movesToApply must hold only DiffMoved and addsToApply
        /// only Difference. Two adds with the same ItemId make Dictionary.Add throw.
        /// </summary>
        internal OperationsCache(
            IList addsToApply,
            IList movesToApply)
        {
            mMovesBySrcParentId = new Dictionary<long, IList<DiffMoved>>();
            mMovesByDstParentId = new Dictionary<long, IList<DiffMoved>>();

            mAddsByParentId = new Dictionary<long, IList<Difference>>();
            mAddsByItemId = new Dictionary<object, Difference>();

            foreach (DiffMoved moveToApply in movesToApply)
            {
                AddMove(moveToApply);
            }

            foreach (Difference addToApply in addsToApply)
            {
                AddDifference(addToApply.ParentItemId, addToApply, mAddsByParentId);
                mAddsByItemId.Add(addToApply.ItemId, addToApply);
            }
        }

        internal void AddMove(DiffMoved moved)
        {
            AddDifference(moved.SrcParentItemId, moved, mMovesBySrcParentId);
            AddDifference(moved.DstParentItemId, moved, mMovesByDstParentId);
        }

        /// <summary>
        /// Replaces mv with both temporary moves in the list for mv's source parent, and with
        /// tmpDstMv in the list for its destination parent. When both parents are equal only the
        /// source list changes. mv must already be indexed, because an absent or empty list comes
        /// back as null.
        /// </summary>
        internal void UpdateMoveWithTmps(
            DiffMoved mv,
            DiffMoved tmpSrcMv,
            DiffMoved tmpDstMv)
        {
            IList<DiffMoved> movesBySrcParentId = GetDifferenceList(
                mv.SrcParentItemId, mMovesBySrcParentId);

            movesBySrcParentId.Remove(mv);
            movesBySrcParentId.Add(tmpSrcMv);
            movesBySrcParentId.Add(tmpDstMv);

            if (mv.SrcParentItemId == mv.DstParentItemId)
                return;

            IList<DiffMoved> movesByDstParentId = GetDifferenceList(
                mv.DstParentItemId, mMovesByDstParentId);

            movesByDstParentId.Remove(mv);
            movesByDstParentId.Add(tmpDstMv);
        }

        /// <summary>
        /// Compares the name part of srcPath with the name of each move's SrcPath and returns the
        /// first match, or null.
        /// </summary>
        internal DiffMoved GetMoveBySource(long srcParentItemId, string srcPath)
        {
            IList<DiffMoved> differences = GetDifferenceList(
                srcParentItemId, mMovesBySrcParentId);

            if (differences == null)
                return null;

            string pathName = MergePathOperations.GetName(srcPath);

            var fsComparer = FSComparer.Get();

            foreach (DiffMoved diffMoved in differences)
            {
                if (fsComparer.IsSameName(
                        MergePathOperations.GetName(diffMoved.SrcPath), pathName))
                    return diffMoved;
            }

            return null;
        }

        internal DiffMoved GetMoveByDestination(
            long dstParentItemId, string dstPath)
        {
            IList<DiffMoved> differences = GetDifferenceList(
                dstParentItemId, mMovesByDstParentId);

            // Compares the name part of dstPath with the name of each candidate's Path and returns
            // the first match, or null.
            return GetDifferenceByName(dstPath, differences);
        }

        internal Difference GetAdded(long parentItemId, string path)
        {
            IList<Difference> differences = GetDifferenceList(
                parentItemId, mAddsByParentId);

            return GetDifferenceByName(path, differences);
        }

        /// <summary>
        /// Returns null when no add has this item id.
        /// </summary>
        internal Difference GetAdded(object itemId)
        {
            Difference diff;
            if (mAddsByItemId.TryGetValue(itemId, out diff))
                return diff;

            return null;
        }

        /// <summary>
        /// An empty list is treated like a missing one, so callers only need to test for null.
        /// </summary>
        IList<T> GetDifferenceList<T>(
            long parentItemId, Dictionary<long, IList<T>> diffsByParent)
        {
            IList<T> differences;
            if (!diffsByParent.TryGetValue(parentItemId, out differences))
                return null;

            if (differences.Count == 0)
                return null;

            return differences;
        }

        T GetDifferenceByName<T>(string path, IList<T> diffs)
            where T : Difference
        {
            if (diffs == null)
                return null;

            var itemName = MergePathOperations.GetName(path);

            var fsComparer = FSComparer.Get();

            foreach (T diff in diffs)
            {
                if (fsComparer.IsSameName(itemName, MergePathOperations.GetName(diff.Path)))
                {
                    return diff;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the parent's list on first use; nothing stops the same difference from being
        /// added twice.
        /// </summary>
        void AddDifference<T>(
            long parentItemId,
            T diff,
            Dictionary<long, IList<T>> diffsByParent)
        {
            IList<T> differences;

            if (!diffsByParent.TryGetValue(parentItemId, out differences))
            {
                differences = new List<T>();
                diffsByParent.Add(parentItemId, differences);
            }

            differences.Add(diff);
        }

        Dictionary<long, IList<DiffMoved>> mMovesBySrcParentId;
        Dictionary<long, IList<DiffMoved>> mMovesByDstParentId;
        Dictionary<long, IList<Difference>> mAddsByParentId;
        Dictionary<object, Difference> mAddsByItemId;
    }
}
