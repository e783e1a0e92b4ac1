/*
 * Matches review comments that belong to any review in a list. The constructor casts each long
 * review id to int and stores it in a HashSet, so Contains can compare against the row's ReviewId.
 * Duplicates collapse, and an empty list matches nothing.
 */
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewCommentReviewIds : IFindCondition<ReviewCommentRow>
    {
        internal FindByReviewCommentReviewIds(List<long> reviewIds)
        {
            mTargetReviewIds = new HashSet<int>();
            foreach (long reviewId in reviewIds)
            {
                int reviewIntId = (int)reviewId;
                mTargetReviewIds.Add(reviewIntId);
            }
        }

        bool IFindCondition<ReviewCommentRow>.Matches(
            ref ReviewCommentRow comment)
        {
            return mTargetReviewIds.Contains(comment.ReviewId);
        }

        private HashSet<int> mTargetReviewIds;
    }
}
