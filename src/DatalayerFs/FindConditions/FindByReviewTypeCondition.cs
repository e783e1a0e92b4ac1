/*
 * Matches review rows by handing the row's TargetType, cast to int, to a caller-supplied integer
 * predicate that decides the comparison.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by ReviewTargetType
     **/
    internal class FindByReviewTypeCondition : IFindCondition<ReviewRow>
    {
        Func<int, bool> mTypeCondition;

        internal FindByReviewTypeCondition(Func<int, bool> typeCondition)
        {
            mTypeCondition = typeCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            // The cast lets an integer predicate built from a query field test TargetType,
            // whatever type it is stored as.
            return mTypeCondition((int)current.TargetType);
        }
    }
}
