/*
 * Filters review comment rows by applying an integer predicate to each row's ChangesetId.
 * ReviewCommentFindConditionBuilder creates it for CommentChangesetId predicates built by
 * FieldConditionBuilder.BuildIntCondition.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentChangesetIdCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentChangesetIdCondition(
            System.Func<int, bool> changesetIdCondition)
        {
            mChangesetIdCondition = changesetIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mChangesetIdCondition(current.ChangesetId);
        }

        private System.Func<int, bool> mChangesetIdCondition;
    }
}
