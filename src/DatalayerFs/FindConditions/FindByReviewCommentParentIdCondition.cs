/*
 * Filters review comment rows by passing each row's ParentCommentId to an integer predicate.
 * ReviewCommentFindConditionBuilder creates it for CommentParentId query predicates through
 * FieldConditionBuilder.BuildIntCondition.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentParentIdCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentParentIdCondition(
            System.Func<int, bool> parentIdCondition)
        {
            mParentIdCondition = parentIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mParentIdCondition(current.ParentCommentId);
        }

        private System.Func<int, bool> mParentIdCondition;
    }
}
