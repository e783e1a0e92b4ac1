/*
 * Filters review comment rows by applying an integer predicate to each row's ReviewId, so ranges
 * or sets of reviews can be selected. It serves CommentReviewId query predicates.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentReviewIdCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentReviewIdCondition(
            System.Func<int, bool> reviewIdCondition)
        {
            mReviewIdCondition = reviewIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mReviewIdCondition(current.ReviewId);
        }

        private System.Func<int, bool> mReviewIdCondition;
    }
}
