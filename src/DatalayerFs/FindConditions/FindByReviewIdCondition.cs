/*
 * Matches review rows by passing the row's Id to a caller-supplied integer predicate. The
 * predicate holds the whole comparison, such as equality or a range, and this class only picks the
 * column.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by ReviewId
     **/
    internal class FindByReviewIdCondition : IFindCondition<ReviewRow>
    {
        Func<int, bool> mIdCondition;

        internal FindByReviewIdCondition(Func<int, bool> idCondition)
        {
            mIdCondition = idCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mIdCondition(current.Id);
        }
    }
}
