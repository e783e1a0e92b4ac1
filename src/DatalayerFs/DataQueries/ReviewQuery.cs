/*
 * Reads code reviews from a repository's memory-mapped storage files and turns review rows into
 * ReviewInfo objects. A review row holds only an offset to its title, so titles are read from a
 * separate titles file. The assignee comes from a separate review-users file, as the first row of
 * Reviewer type for that review, with -1 when there is none. Lookups by id, by branch, by generic
 * condition and listing all reviews share one path that batches the title and reviewer reads. The
 * final mapping in BuildSingleReviewInfo resolves owner and assignee ids through the SeidCache.
 */
namespace DatalayerFs.DataQueries
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using Codice.CM.Common;
    using Codice.CM.Data.Replication;
    using DatalayerFs.Caches;
    using DatalayerFs.FindConditions;
    using DatalayerFs.Serializers;
    using DatalayerFs.Serializers.Names;

    internal static class ReviewQuery
    {
        internal static ReviewInfo GetReviewInfo(
            uint orgId,
            RepId repId,
            int reviewId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            ReviewRow review = ReviewReader.ReadFirst(
                new FindByReviewId(reviewId),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            // ReadFirst returns an empty row rather than null when no review has this id, so that
            // case is detected with IsEmpty and reported to the caller as null.
            if (ReviewRow.IsEmpty(ref review))
                return null;

            string title = NameReader.ReadName(review.TitleOffset,
                storageFiles.GetRepositoryReviewTitlesFile(orgId, repId));

            ReviewUserRow reviewerUser = ReviewUserReader.ReadFirst(
                new FindByReviewUserTypeAndReviewId(reviewId,
                    ReviewUserRow.UserType.Reviewer),
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            // A review without any Reviewer row gets assignee -1, the same value
            // BuildReviewInfoList uses when its lookup has no entry.
            int reviewerId = ReviewUserRow.IsEmpty(ref reviewerUser)
                ? -1
                : reviewerUser.UserId;

            return BuildSingleReviewInfo(
                orgId, repId, ref review, reviewerId, title, seidCache);
        }

        internal static List<ReviewInfo> GetAllReviews(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<ReviewRow> reviews = ReviewReader.ReadAll(
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            return BuildReviewInfoList(
                orgId, repId, reviews, storageFiles, seidCache);
        }

        internal static List<ReviewInfo> GetBranchReviews(
            uint orgId,
            RepId repId,
            int branchId,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            var reviewsFile = storageFiles.GetRepositoryReviewsFile(orgId, repId);
            List<ReviewRow> reviews = ReviewReader.Read(
                new FindByReviewTargetId(branchId, ObjectType.Branch),
                reviewsFile);
            // Each expensive read is followed by a cancellation check, and a cancelled call
            // returns an empty list rather than partial results.
            if (cancelableProcess.IsCanceled())
                return new List<ReviewInfo>();

            // Reviews that target a changeset on the branch are added to those that target the
            // branch directly, so the result covers both kinds of target.
            reviews.AddRange(GetBranchChangesetReviews(
                orgId, repId, branchId, storageFiles));
            if (cancelableProcess.IsCanceled())
                return new List<ReviewInfo>();

            return BuildReviewInfoList(
                orgId, repId, reviews, storageFiles, seidCache);
        }

        internal static IList FindReviews(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // The generic condition tree is turned into a ReviewRow filter, and each leaf
            // predicate is built by the callback, which needs the organization, repository and
            // storage files to resolve its values.
            IFindCondition<ReviewRow> findCondition = GenericConditionBuilder<ReviewRow>.BuildFindCondition(
                genericCondition,
                predicate => ReviewFindConditionBuilder.BuildFromPredicate(
                    orgId, repId, predicate, storageFiles));

            List<ReviewRow> reviews = ReviewReader.Read(
                findCondition,
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            return BuildReviewInfoList(
                orgId, repId, reviews, storageFiles, seidCache);
        }

        internal static long GetReviewIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            ReviewRow review = ReviewReader.ReadFirst(
                new FindByReviewGuid(guid),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            // A missing GUID yields -1, which callers must check before using the value as a
            // review id.
            if (ReviewRow.IsEmpty(ref review))
                return -1;

            return review.Id;
        }

        internal static List<ReviewUserRow> GetReviewUsers(
            uint orgId,
            RepId repId,
            int reviewId,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryReviewUsersFile(orgId, repId);
            return ReviewUserReader.Read(new FindByReviewUserReviewId(reviewId), storageFile);
        }

        /// <summary>
        /// Review rows that target a changeset store the changeset number, not the changeset's
        /// object id. This method finds them by number and then rewrites their targets to object
        /// ids.
        /// </summary>
        static List<ReviewRow> GetBranchChangesetReviews(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> branchCsets = ChangesetQuery.GetAllBranchChangesets(
                orgId, repId, branchId, storageFiles);

            // Keys are changeset numbers and values are object ids. Dictionary.Add throws if two
            // changesets on the branch share a number.
            Dictionary<int, int> mappedCsetIds = new Dictionary<int, int>(branchCsets.Count);

            foreach (ChangesetRow branchCset in branchCsets)
            {
                mappedCsetIds.Add(branchCset.ChangesetId, branchCset.Id);
            }

            List<ReviewRow> reviews = ReviewReader.Read(
                new FindByReviewTargetIds(
                    mappedCsetIds.Keys, ObjectType.ChangeSet),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            // Every review found here matched one of the dictionary keys, so the indexer lookup in
            // the translation always finds an entry.
            TranslateTargetReviewCsetIdsToObjIds(reviews, mappedCsetIds);
            return reviews;
        }

        static void TranslateTargetReviewCsetIdsToObjIds(
            List<ReviewRow> reviews, Dictionary<int, int> mappedCsetIds)
        {
            // ReviewRow is copied out, changed and stored back at the same index, because changing
            // a copy taken from the list would not update the list. For example, a review whose
            // TargetId is changeset number 7 on a changeset with object id 1203 ends up with
            // TargetId 1203.
            for (int i = 0; i < reviews.Count; i++)
            {
                ReviewRow review = reviews[i];
                review.TargetId = mappedCsetIds[review.TargetId];
                reviews[i] = review;
            }
        }

        static List<ReviewInfo> BuildReviewInfoList(
            uint orgId,
            RepId repId,
            List<ReviewRow> reviews,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // All title offsets are collected so the titles file is read in one batch call instead
            // of once per review.
            List<long> titleOffsets = new List<long>();
            foreach (ReviewRow review in reviews)
            {
                titleOffsets.Add(review.TitleOffset);
            }

            // Names are matched to reviews by position, so this relies on ReadNamesList returning
            // one name per offset in the same order.
            List<string> names = NameReader.ReadNamesList(titleOffsets,
                storageFiles.GetRepositoryReviewTitlesFile(orgId, repId));

            Dictionary<int, int> assigneeIdByReview = GetAssigneeIdByReview(
                orgId, repId, reviews, storageFiles);

            List<ReviewInfo> result = new List<ReviewInfo>(reviews.Count);
            for (int i = 0; i < reviews.Count; i++)
            {
                ReviewRow review = reviews[i];

                int assigneeId;
                // Reviews with no Reviewer row are absent from the map and get assignee -1.
                if (!assigneeIdByReview.TryGetValue(review.Id, out assigneeId))
                    assigneeId = -1;

                result.Add(BuildSingleReviewInfo(
                    orgId, repId, ref review, assigneeId, names[i], seidCache));
            }

            return result;
        }

        static Dictionary<int, int> GetAssigneeIdByReview(
            uint orgId,
            RepId repId,
            List<ReviewRow> reviews,
            StorageFiles storageFiles)
        {
            // The HashSet removes duplicate review ids before the review-users query.
            HashSet<int> reviewIds = new HashSet<int>();
            foreach (ReviewRow review in reviews)
            {
                reviewIds.Add(review.Id);
            }

            List<ReviewUserRow> reviewers = ReviewUserReader.Read(
                new FindByReviewUserTypeAndReviewIds(reviewIds,
                    ReviewUserRow.UserType.Reviewer),
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            Dictionary<int, int> result = new Dictionary<int, int>(reviewIds.Count);
            foreach (ReviewUserRow reviewer in reviewers)
            {
                // Only the first Reviewer row read for each review is kept as its assignee. This
                // matches GetReviewInfo, which takes the first matching Reviewer row.
                if (result.ContainsKey(reviewer.ReviewId))
                    continue;

                result.Add(reviewer.ReviewId, reviewer.UserId);
            }

            return result;
        }

        static ReviewInfo BuildSingleReviewInfo(
            uint orgId,
            RepId repId,
            ref ReviewRow review,
            int assigneeId,
            string title,
            SeidCache seidCache)
        {
            ReviewInfo result = new ReviewInfo();
            result.Id = review.Id;
            result.RepId = repId;
            // The GUID is rebuilt from the row through ReviewRow.GetGuid rather than read as a
            // single field.
            result.GUID = ReviewRow.GetGuid(ref review);
            result.FIdOwner = review.OwnerId;
            result.Owner = seidCache.GetRepositorySeid(orgId, repId, review.OwnerId);
            result.FIdAcl = 0;
            // Timestamps are stored as tick counts and turned back into DateTime values here. The
            // UTC property names rely on the writer having stored UTC ticks.
            result.UtcTimeStamp = new DateTime(review.Timestamp);
            result.UtcModifiedTimeStamp = new DateTime(review.ModifiedTimestamp);
            result.Title = title;
            result.FIdAssignee = assigneeId;
            // The assignee is resolved even when assigneeId is -1, so the cache receives -1 for
            // reviews without a reviewer.
            result.Assignee = seidCache.GetRepositorySeid(orgId, repId, assigneeId);
            result.TargetType = (ObjectType)review.TargetType;
            result.StatusId = review.Status;
            result.TargetId = review.TargetId;
            // The ACL id and the comment are not read from storage and are always 0 and empty.
            result.Comment = string.Empty;
            return result;
        }
    }
}
