/*
 * Matches revision rows whose ItemId passes a caller-supplied predicate, but only when the row's
 * changeset id is non-negative.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {
    /*
     * Predicate = attribute by RevisionItemId according to ItemCondition
     **/
    internal class FindByRevisionItemIdCondition : IFindCondition<RevisionRow>
    {
        internal FindByRevisionItemIdCondition(Func<int, bool> itemCondition)
        {
            mItemCondition = itemCondition;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            // ChangesetId is checked first, so a row with a negative changeset id is rejected
            // before the predicate ever runs.
            return current.ChangesetId >= 0 && mItemCondition(current.ItemId);
        }

        Func<int, bool> mItemCondition;
    }
}
