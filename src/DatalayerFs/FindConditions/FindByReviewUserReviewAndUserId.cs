/*
 * Matches review-user rows tied to one review and one user. Both ReviewId and UserId must equal
 * the constructor values, so a row that matches only one of them is rejected.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by ReviewId
     **/
    public class FindByReviewUserReviewAndUserId : IFindCondition<ReviewUserRow>
    {
        int mReviewId;
        int mUserId;

        public FindByReviewUserReviewAndUserId(int reviewId, int userId)
        {
            mReviewId = reviewId;
            mUserId = userId;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return (current.ReviewId == mReviewId) && (current.UserId == mUserId);
        }
    }
}
