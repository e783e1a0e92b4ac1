/*
 * Filters review rows by GUID. Matches rebuilds a System.Guid from the row with ReviewRow.GetGuid
 * and returns whatever the caller's predicate says about it.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewGuidCondition : IFindCondition<ReviewRow>
    {
        internal FindByReviewGuidCondition(
            System.Func<System.Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<ReviewRow>.Matches(
            ref ReviewRow current)
        {
            return mGuidCondition(ReviewRow.GetGuid(ref current));
        }

        private System.Func<System.Guid, bool> mGuidCondition;
    }
}
