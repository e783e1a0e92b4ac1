/*
 * Matches review rows by handing the row's Status, cast to int, to a caller-supplied integer
 * predicate that decides the comparison.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
     * Predicate = attribute by ReviewStatus
     **/
    internal class FindByReviewStatusCondition : IFindCondition<ReviewRow>
    {
        Func<int, bool> mStatusCondition;

        internal FindByReviewStatusCondition(Func<int, bool> statusCondition)
        {
            mStatusCondition = statusCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            // The cast lets one integer predicate built from a query field test Status, whatever
            // type it is stored as.
            return mStatusCondition((int)current.Status);
        }
    }
}
