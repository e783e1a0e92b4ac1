/*
 * Matches review comment rows whose ReviewId equals one fixed review id, selecting the comments of
 * a single review.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentReviewId : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentReviewId(int reviewId)
        {
            mTargetReviewId = reviewId;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return current.ReviewId == mTargetReviewId;
        }

        private int mTargetReviewId;
    }
}
