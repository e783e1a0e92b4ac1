/*
 * Matches review rows whose Id equals the given review id. Unlike most conditions here, the class
 * is public.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByReviewId : IFindCondition<ReviewRow>
    {
        public FindByReviewId(int reviewId)
        {
            mTargetId = reviewId;
        }

        bool IFindCondition<ReviewRow>.Matches(
            ref ReviewRow current)
        {
            return current.Id == mTargetId;
        }

        private int mTargetId;
    }
}
