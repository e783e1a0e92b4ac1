/*
 * Filters review comment rows by type. The row's Type is cast to int before it reaches the integer
 * predicate, so predicates compare against the type's numeric values.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentTypeCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentTypeCondition(
            System.Func<int, bool> typeCondition)
        {
            mTypeCondition = typeCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mTypeCondition((int)current.Type);
        }

        private System.Func<int, bool> mTypeCondition;
    }
}
