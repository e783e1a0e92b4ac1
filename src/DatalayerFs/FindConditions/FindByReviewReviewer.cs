/*
 * Filters reviews by assignee name, resolving names to review ids up front. Build turns the name
 * predicate into seid ids with SeidQuery.FindRepositorySeidIdsForName. GetReviewIdForReviewers
 * then reads the repository's review users file, keeps the rows that FindByReviewUserReviewerIds
 * selects for those ids, and collects their ReviewId values. Matches only tests a review row's Id
 * against that set.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewReviewer : IFindCondition<ReviewRow>
    {
        private FindByReviewReviewer(HashSet<int> reviewIds)
        {
            mReviewIds = reviewIds;
        }

        internal static FindByReviewReviewer Build(
            uint orgId,
            RepId repId,
            System.Func<string, bool> seidNameCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> seidIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, seidNameCondition, storageFiles);
            HashSet<int> reviewIds = GetReviewIdForReviewers(orgId, repId, seidIds, storageFiles);
            return new FindByReviewReviewer(reviewIds);
        }

        private static HashSet<int> GetReviewIdForReviewers(
            uint orgId,
            RepId repId,
            HashSet<int> seidIds,
            StorageFiles storageFiles)
        {
            // A set is used because one review can have several matching reviewer rows. For
            // example, two assignees of review 12 both add 12, which is stored once.
            HashSet<int> reviewIdSet = new HashSet<int>();

            List<ReviewUserRow> reviewUserRows = ReviewUserReader.Read(
                new FindByReviewUserReviewerIds(seidIds),
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            foreach (ReviewUserRow reviewUserRow in reviewUserRows)
            {
                reviewIdSet.Add(reviewUserRow.ReviewId);
            }

            return reviewIdSet;
        }

        bool IFindCondition<ReviewRow>.Matches(
            ref ReviewRow current)
        {
            return mReviewIds.Contains(current.Id);
        }

        private HashSet<int> mReviewIds;
    }
}
