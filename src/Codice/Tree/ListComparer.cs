using System.Collections.Generic;

namespace Codice.Tree
{
    public static class ListComparer<T>
    {
        /// <summary>
        /// The larger of the two counts; a null list counts as empty.
        /// </summary>
        public static int GetMaxNumber(IList<T> list1, IList<T> list2)
        {
            int count1 = list1 == null ? 0 : list1.Count;
            int count2 = list2 == null ? 0 : list2.Count;

            return count1 > count2 ? count1 : count2;
        }
    }
}
