/*
 * Filters review comment rows by passing each row's AppliedInChangesetId to a caller-supplied
 * integer predicate. ReviewCommentFindConditionBuilder creates it for CommentAppliedInChangesetId
 * predicates through FieldConditionBuilder.BuildIntCondition.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentAppliedInChangesetIdCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentAppliedInChangesetIdCondition(
            System.Func<int, bool> appliedInChangesetIdCondition)
        {
            mAppliedInChangesetIdCondition = appliedInChangesetIdCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mAppliedInChangesetIdCondition(current.AppliedInChangesetId);
        }

        private System.Func<int, bool> mAppliedInChangesetIdCondition;
    }
}
