/*
 * Matches review-user rows of one user type whose ReviewId is in a given set of review ids.
 */
using System;
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
    * Predicate = attribute by ReviewUserRow.UserType and a HashSet of ReviewIds
    **/
    internal class FindByReviewUserTypeAndReviewIds : IFindCondition<ReviewUserRow>
    {
        internal FindByReviewUserTypeAndReviewIds(HashSet<int> reviewIds, ReviewUserRow.UserType type)
        {
            mReviewIds = reviewIds;
            mType = (byte)type;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            // Type is tested first, so the hash lookup runs only for rows of the wanted type. An
            // empty set matches nothing, and duplicate ids in the set cannot occur.
            return (current.Type == mType) && (mReviewIds.Contains(current.ReviewId));
        }

        HashSet<int> mReviewIds;
        byte mType;
    }
}
