/*
 * Adapts any list to IDiffComparable, exposing the list items as its elements.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;

namespace Codice.CM.SemanticMerge
{
    internal class ListDiffComparableWrapper<T> : IDiffComparable
    {
        internal ListDiffComparableWrapper(IList<T> list)
        {
            mList = list;
        }

        /// <summary>
        /// Size and NumElements both return the item count.
        /// </summary>
        public int Size { get { return mList.Count; } }

        public int NumElements { get { return mList.Count; } }

        public object GetElement(int index)
        {
            return mList[index];
        }

        public bool Equals(IDiffComparable comp)
        {
            ListDiffComparableWrapper<T> wrapper = comp as ListDiffComparableWrapper<T>;

            if (wrapper == null)
                return false;

            // Relies on the list's own Equals, which for List<T> and arrays is reference equality,
            // so separate lists with equal items are unequal.
            return mList.Equals(wrapper.mList);
        }

        IList<T> mList;
    }
}
