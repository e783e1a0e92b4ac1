/*
 * Filters review comment rows by applying an integer predicate to each row's Id.
 * ReviewCommentFindConditionBuilder uses it for Id query predicates.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentIdCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentIdCondition(
            System.Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mIdCondition(current.Id);
        }

        private System.Func<int, bool> mIdCondition;
    }
}
