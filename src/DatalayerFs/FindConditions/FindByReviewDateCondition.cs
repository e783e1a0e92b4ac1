/*
 * Filters review rows by passing each row's long Timestamp to a date predicate.
 * ReviewFindConditionBuilder builds that predicate for Date query predicates with
 * FieldConditionBuilder.BuildDateCondition.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewDateCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewDateCondition(
            System.Func<long, bool> dateCondition)
        {
            mDateCondition = dateCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(
            ref ReviewRow current)
        {
            return mDateCondition(current.Timestamp);
        }

        private System.Func<long, bool> mDateCondition;
    }
}
