/*
 * Matches review-user rows of one review that also have one user type. Both the ReviewId and the
 * Type must equal the constructor values.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
    * Predicate = attribute by ReviewId with ReviewUserRow.UserType
    **/
    internal class FindByReviewUserTypeAndReviewId : IFindCondition<ReviewUserRow>
    {
        internal FindByReviewUserTypeAndReviewId(int reviewId, ReviewUserRow.UserType type)
        {
            mReviewId = reviewId;
            // The type is stored as a byte so that Matches compares it with the row's Type field
            // directly.
            mType = (byte)type;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return (current.ReviewId == mReviewId) && (current.Type == mType);
        }

        int mReviewId;
        byte mType;
    }
}
