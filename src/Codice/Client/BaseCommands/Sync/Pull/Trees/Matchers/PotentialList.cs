/*
 * A linked list whose removals are deferred: DelayedRemove records an item, and the item is taken
 * out at the next enumeration or at an IsEmpty call on a non-empty list. This lets callers mark
 * items for removal while a foreach over the same list is running.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    class PotentialList<T> : IEnumerable<T>
    {
        public bool IsEmpty()
        {
            // Pending removals are kept when the list is already empty.
            if (mList.Count == 0)
                return true;

            CleanPendingRemoves();
            return mList.Count == 0;
        }

        public void Add(T item)
        {
            mList.AddLast(item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
                mList.AddLast(item);
        }

        public void DelayedRemove(T item)
        {
            // Dictionary.Add throws if the same item is marked twice before a cleanup, or if the
            // item is null.
            mPendingsToRemove.Add(item, null);
        }

        public IEnumerator<T> GetEnumerator()
        {
            CleanPendingRemoves();
            return mList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void CleanPendingRemoves()
        {
            if (mPendingsToRemove.Count == 0)
                return;

            LinkedListNode<T> currentNode = mList.First;
            while (currentNode != null)
            {
                // Each pending entry removes only the first equal item in the list.
                if (!mPendingsToRemove.ContainsKey(currentNode.Value))
                {
                    currentNode = currentNode.Next;
                    continue;
                }

                mPendingsToRemove.Remove(currentNode.Value);

                LinkedListNode<T> next = currentNode.Next;
                mList.Remove(currentNode);

                if (mPendingsToRemove.Count == 0)
                    return;

                currentNode = next;
            }

            // Entries for items not found in the list are discarded.
            mPendingsToRemove.Clear();
        }

        LinkedList<T> mList = new LinkedList<T>();
        Dictionary<T, object> mPendingsToRemove = new Dictionary<T, object>();
    }
}
