/*
 * Matches review comment rows whose Id equals the given comment id. Unlike most conditions here,
 * the class and its constructor are public.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByReviewCommentId : IFindCondition<ReviewCommentRow>
    {
        public FindByReviewCommentId(int commentId)
        {
            mTargetId = commentId;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return (current.Id == mTargetId);
        }

        private int mTargetId;
    }
}
