/*
 * Matches every review-user row of one review, whatever its user or type, by comparing the row's
 * ReviewId with the id given to the constructor.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /*
     * Predicate = attribute by ReviewId
     **/
    public class FindByReviewUserReviewId : IFindCondition<ReviewUserRow>
    {
        int mReviewId;
        public FindByReviewUserReviewId(int reviewId)
        {
            mReviewId = reviewId;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return (current.ReviewId == mReviewId);
        }
    }
}
