/*
 * Holds the triggers of one type and event type in an ArrayList kept sorted by ascending Position,
 * provided every insertion goes through Add. Lookups by id and by position are linear scans.
 */
using System;
using System.Collections;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    internal class TriggerList
    {
        internal TriggerList()
        {
            mList = new ArrayList();
        }

        internal void Add(TriggerInfo trigger)
        {
            // Inserts before the first entry whose position is equal or greater, so a new trigger
            // goes ahead of existing ones with the same position. For example, [1,3,3] plus a 3
            // inserts at index 1.
            int insertIndex = GetInternalIndexBasedInPosition(trigger.Position);
            mList.Insert(insertIndex, trigger);
        }

        internal void Remove(TriggerInfo trigger)
        {
            // An id not in the list is ignored.
            int indexInCache = GetInternalIndexBasedInId(trigger.Id);

            if (indexInCache == -1)
                return;

            mList.RemoveAt(indexInCache);
        }

        internal int GetNextPosition()
        {
            if (mList.Count <= 0)
                return INITIAL_POSITION;

            // The last entry holds the highest position because of the sort order. For example,
            // [1,2,5] gives 6.
            return ((TriggerInfo)mList[mList.Count - 1]).Position + 1;
        }

        internal TriggerInfo[] ToArray()
        {
            // Copies into a typed array in position order.
            return (TriggerInfo[])mList.ToArray(typeof(TriggerInfo));
        }

        internal TriggerInfo GetTriggerBasedInPosition(int position)
        {
            for (int i=0; i<mList.Count; i++)
            {
                TriggerInfo info = (TriggerInfo)mList[i];

                if (position != info.Position)
                    continue;

                return info;
            }

            return null;
        }

        int GetInternalIndexBasedInId(long id)
        {
            for (int i=0; i<mList.Count; i++)
            {
                TriggerInfo info = (TriggerInfo)mList[i];

                if (info.Id != id)
                    continue;

                return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns Count when every stored position is smaller, which appends at the end.
        /// </summary>
        int GetInternalIndexBasedInPosition(int position)
        {
            for (int i=0; i<mList.Count; i++)
            {
                TriggerInfo info = (TriggerInfo)mList[i];

                if (position > info.Position)
                    continue;

                return i;
            }

            return mList.Count;
        }

        public const int INITIAL_POSITION = 1;

        ArrayList mList;
    }
}
