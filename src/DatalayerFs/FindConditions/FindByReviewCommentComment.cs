/*
 * Filters review comments by their text, which Matches does not read from the row. Instead, it
 * asks the shared CommentFinder for the text belonging to the row's Id and passes that to the
 * string predicate, one lookup per examined row.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentComment : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentComment(
            System.Func<string, bool> commentCondition,
            CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow current)
        {
            return mCommentCondition(mCommentFinder.GetComment(current.Id));
        }

        private System.Func<string, bool> mCommentCondition;
        private CommentFinder mCommentFinder;
    }
}
