/*
 * Filters review comment rows by passing each row's long Timestamp to a date predicate.
 * ReviewCommentFindConditionBuilder builds that predicate for Date query predicates with
 * FieldConditionBuilder.BuildDateCondition.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentDateCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentDateCondition(
            System.Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mDateCondition(current.Timestamp);
        }

        private System.Func<long, bool> mDateCondition;
    }
}
