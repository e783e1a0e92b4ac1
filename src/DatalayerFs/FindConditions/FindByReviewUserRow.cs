/*
 * Matches review-user rows that equal a sample row on UserId, ReviewId and Type together. Any
 * other fields of the sample row play no part in the match.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {
    internal class FindByReviewUserRow : IFindCondition<ReviewUserRow>
    {
        ReviewUserRow mUser;

        internal FindByReviewUserRow(ReviewUserRow user)
        {
            mUser = user;
        }

        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            return current.UserId == mUser.UserId &&
                   current.ReviewId == mUser.ReviewId &&
                   current.Type == mUser.Type;
        }
    }
}
