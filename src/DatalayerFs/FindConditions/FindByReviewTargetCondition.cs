/*
 * Matches review rows by passing the row's TargetId to a caller-supplied integer predicate. The
 * predicate holds the whole comparison, and this class only selects which column is tested.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by ReviewTargetId
     **/
    internal class FindByReviewTargetCondition : IFindCondition<ReviewRow>
    {
        Func<int, bool> mTargetCondition;

        internal FindByReviewTargetCondition(Func<int, bool> targetCondition)
        {
            mTargetCondition = targetCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mTargetCondition(current.TargetId);
        }
    }
}
