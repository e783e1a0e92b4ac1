/*
 * Filters review comment rows by GUID. Matches rebuilds a System.Guid from the row through
 * ReviewCommentRow.GetGuid and hands it to the caller's predicate, which is built from Guid query
 * predicates.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentGuidCondition : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentGuidCondition(
            System.Func<System.Guid, bool> guidCondition)
        {
            mGuidCondition = guidCondition;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mGuidCondition(ReviewCommentRow.GetGuid(ref current));
        }

        private System.Func<System.Guid, bool> mGuidCondition;
    }

}
