/*
 * An insertion-ordered list of TreeNodeWithPath entries with lookup by item id, where removal only
 * drops the id from the index and leaves a stale slot in the list. mItemIndex maps each live item
 * id to its slot, so an entry is valid only while the index points back at it; a later Add for the
 * same id repoints the index and orphans the older slot. GetAndRemoveFirst moves forward from
 * mStartIndex to the oldest valid entry, and CompressData rebuilds the list once live entries fall
 * to a tenth of the slots or fewer.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    class PotentialList
    {
        internal PotentialList()
        {
            mItemIndex = new Dictionary<object, int>();
        }

        /// <summary>
        /// Counts live entries, not list slots, which may still hold removed ones.
        /// </summary>
        internal bool Empty { get { return mItemIndex.Count == 0; } }

        internal void Add(TreeNodeWithPath node)
        {
            mItemIndex[node.Node.ItemId] = mList.Count;

            mList.Add(node);
        }

        internal void Remove(TreeNodeWithPath node)
        {
            // Only the index forgets the item; its slot stays in the list until CompressData
            // rebuilds it.
            mItemIndex.Remove(node.Node.ItemId);

            CompressData();
        }

        internal TreeNodeWithPath GetAndRemoveFirst()
        {
            if (mItemIndex.Count == 0)
                return null;

            TreeNodeWithPath result = GetFirstValidEntry();

            if (result != null)
                mItemIndex.Remove(result.Node.ItemId);

            // After compaction mStartIndex is already 0, pointing at the next live entry;
            // otherwise the start advances past the entry just taken.
            if (CompressData())
                return result;

            mStartIndex++;

            return result;
        }

        internal bool ContainsNode(TreeNode node)
        {
            return mItemIndex.ContainsKey(node.ItemId);
        }

        internal TreeNodeWithPath FindNode(TreeNode nodeToFind)
        {
            int nodeIndex;

            if (!mItemIndex.TryGetValue(nodeToFind.ItemId, out nodeIndex))
                return null;

            return mList[nodeIndex];
        }

        /// <summary>
        /// Returns live entries in insertion order; the direct copy is used only when no slot is
        /// stale.
        /// </summary>
        internal ArrayList GetClonedList()
        {
            if (mItemIndex.Count == mList.Count)
                return new ArrayList(mList);

            ArrayList result = new ArrayList();

            IList<int> validIndexes = GetValidIndexes();

            foreach(int index in validIndexes)
                result.Add(mList[index]);

            return result;
        }

        /// <summary>
        /// The slot at mStartIndex is returned directly if the index still points at it; otherwise
        /// the lowest live slot is searched for. Past the end of the list, the start becomes -1 so
        /// the search first looks for slot 0.
        /// </summary>
        TreeNodeWithPath GetFirstValidEntry()
        {
            if (mItemIndex.Count == 0)
                return null;

            if (mStartIndex < mList.Count)
            {
                TreeNodeWithPath node = mList[mStartIndex];
                int index;

                if(!mItemIndex.TryGetValue(node.Node.ItemId, out index))
                    index = UNDEFINED_INDEX;

                if (index == mStartIndex)
                    return node;
            }
            else
            {
                mStartIndex = UNDEFINED_INDEX;
            }

            UpdateStartIndex();

            return mList[mStartIndex];
        }

        /// <summary>
        /// Finds the smallest live slot, stopping early when it is the slot right after the current
        /// start. E.g. start 2 with live slots 5, 3, 9 finds 3 and stops there.
        /// </summary>
        void UpdateStartIndex()
        {
            int nextStartIndex = mStartIndex + 1;

            int lowestFoundIndex = int.MaxValue;

            foreach (int listIndex in mItemIndex.Values)
            {
                if (listIndex >= lowestFoundIndex)
                    continue;

                lowestFoundIndex = listIndex;

                if (lowestFoundIndex == nextStartIndex)
                    break;
            }

            mStartIndex = lowestFoundIndex;
        }

        IList<int> GetValidIndexes()
        {
            List<int> indexes = new List<int>(mItemIndex.Values);
            indexes.Sort();
            return indexes;
        }

        bool CompressData()
        {
            if (mItemIndex.Count == 0)
            {
                mList.Clear();
                mStartIndex = 0;
                return true;
            }

            // The list is kept while live count times 10 exceeds the slot count: 5 live in 40
            // slots keeps it, 4 live in 40 slots compacts it to 4.
            if (mItemIndex.Count * COMPRESS_FACTOR > mList.Count)
                return false;

            // Live entries are copied in slot order, so insertion order is kept while each index
            // entry is rewritten to its new position.
            IList<int> validIndexes = GetValidIndexes();

            List<TreeNodeWithPath> newList = new List<TreeNodeWithPath>();

            foreach(int index in validIndexes)
            {
                TreeNodeWithPath node = mList[index];

                mItemIndex[node.Node.ItemId] = newList.Count;

                newList.Add(node);
            }

            mList = newList;
            mStartIndex = 0;

            return true;
        }

        const int COMPRESS_FACTOR = 10;
        const int UNDEFINED_INDEX = -1;

        Dictionary<object, int> mItemIndex;
        int mStartIndex;
        List<TreeNodeWithPath> mList = new List<TreeNodeWithPath>();
    }
}
