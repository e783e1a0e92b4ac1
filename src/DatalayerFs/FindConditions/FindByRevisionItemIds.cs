/*
 * Matches revision rows whose item id is in a given set. Any row with a negative changeset id is
 * rejected before the item is looked at.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionItemIds : IFindCondition<RevisionRow>
    {
        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            if (current.ChangesetId < 0)
                return false;

            return mItemIds.Contains(current.ItemId);
        }

        internal FindByRevisionItemIds(HashSet<int> itemIds)
        {
            mItemIds = itemIds;
        }

        private HashSet<int> mItemIds;
    }
}
