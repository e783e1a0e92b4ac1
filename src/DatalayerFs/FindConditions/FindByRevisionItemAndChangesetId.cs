/*
 * Matches the revision rows of one item within one changeset. Both ItemId and ChangesetId must
 * equal the constructor values, and negative changeset ids are compared like any other value.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by RevisionItemId and RevisionChangsetId
     **/
    internal class FindByRevisionItemAndChangesetId : IFindCondition<RevisionRow>
    {
        internal FindByRevisionItemAndChangesetId(int itemId, int changesetId)
        {
            mTargetItemId = itemId;
            mTargetChangesetId = changesetId;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return (current.ItemId == mTargetItemId &&
                    current.ChangesetId == mTargetChangesetId);
        }

        int mTargetItemId;
        int mTargetChangesetId;
    }
}
