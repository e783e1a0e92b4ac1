/*
 * Filters review comment rows by passing each row's RevisionId to an integer predicate.
 * ReviewCommentFindConditionBuilder builds it for CommentRevisionId predicates through
 * FieldConditionBuilder.BuildIntCondition.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentRevisionIdCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentRevisionIdCondition(
            System.Func<int, bool> revisionIdCondition)
        {
            mRevisionIdCondition = revisionIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mRevisionIdCondition(current.RevisionId);
        }

        private System.Func<int, bool> mRevisionIdCondition;
    }
}
