/*
 * Conditions that select item rows by a single id, by membership in an id set, or by a
 * byte-for-byte GUID comparison; each stores its target at construction and tests one row per
 * Matches call.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByItemId : IFindCondition<ItemRow>
    {
        internal FindByItemId(int itemId)
        {
            mTargetItemId = itemId;
        }

        bool IFindCondition<ItemRow>.Matches(ref ItemRow current)
        {
            return current.Id == mTargetItemId;
        }

        private int mTargetItemId;
    }

    internal class FindByItemIds : IFindCondition<ItemRow>
    {
        /// <summary>
        /// Each long id is cast to int before it is added, and duplicate ids collapse into one set
        /// entry.
        /// </summary>
        internal FindByItemIds(System.Collections.Generic.ICollection<long> itemIds)
        {
            mTargetItemIds = new System.Collections.Generic.HashSet<int>();
            foreach (long id in itemIds)
            {
                int intId = (int)id;
                mTargetItemIds.Add(intId);
            }
        }

        /// <summary>
        /// Keeps the caller's set itself, not a copy, so later changes to that set change what
        /// matches.
        /// </summary>
        internal FindByItemIds(System.Collections.Generic.HashSet<int> itemIds)
        {
            mTargetItemIds = itemIds;
        }

        bool IFindCondition<ItemRow>.Matches(ref ItemRow current)
        {
            return mTargetItemIds.Contains(current.Id);
        }

        private System.Collections.Generic.HashSet<int> mTargetItemIds;
    }

    internal class FindByItemGuid : IFindCondition<ItemRow>
    {
        /// <summary>
        /// The target is kept in Guid.ToByteArray layout, so the row's Guid bytes must use the same
        /// layout to match.
        /// </summary>
        internal FindByItemGuid(Guid guid)
        {
            mTargetGuid = guid.ToByteArray();
        }

        unsafe bool IFindCondition<ItemRow>.Matches(ref ItemRow current)
        {
            // Pins the row's Guid buffer and compares the 16 target bytes one by one, returning
            // false at the first difference.
            fixed (byte* pCurrentGuidRow = current.Guid)
            {
                for (int n = 0; n < mTargetGuid.Length; n++)
                {
                    if (pCurrentGuidRow[n] != mTargetGuid[n])
                        return false;
                }

                return true;
            }
        }

        private byte[] mTargetGuid;
    }
}
