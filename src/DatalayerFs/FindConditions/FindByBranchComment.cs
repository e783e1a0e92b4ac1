/*
 * Tests branch comments, which aren't stored in the branch row. Each call to Matches fetches the
 * comment for the row's Id from the CommentFinder and applies the string test to it.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchComment : IFindCondition<BranchRow>
    {
        internal FindByBranchComment(Func<string, bool> commentCondition, CommentFinder commentFinder)
        {
            mCommentCondition = commentCondition;
            mCommentFinder = commentFinder;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            string comment = mCommentFinder.GetComment(current.Id);

            return mCommentCondition(comment);
        }

        CommentFinder mCommentFinder;
        Func<string, bool> mCommentCondition;
    }
}
