using System;
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions {

    /*
    * Predicate = attribute by ReviewUserIds only for type Reviewers
    **/
    internal class FindByReviewUserReviewerIds : IFindCondition<ReviewUserRow>
    {
        internal FindByReviewUserReviewerIds(HashSet<int> userIds)
        {
            mUserIds = userIds;
        }

        /// <summary>
        /// Only rows with type 0 whose user is in the set match; other participant types are
        /// excluded even when their user is listed.
        /// </summary>
        bool IFindCondition<ReviewUserRow>.Matches(ref ReviewUserRow current)
        {
            // Filtering for reviewers only (type == 0)
            return (current.Type == TYPE) && (mUserIds.Contains(current.UserId));
        }

        HashSet<int> mUserIds;
        /// <summary>
        /// The raw value 0 stands for the reviewer type here.
        /// </summary>
        const byte TYPE = 0;
    }
}
