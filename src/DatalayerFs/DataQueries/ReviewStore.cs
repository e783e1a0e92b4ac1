/*
 * Prepares updates and removals for reviews, review comments and review users in a repository's
 * storage files. The Build methods load the stored row, fail if it is missing, write only the
 * changed title, location or comment text to their side files, and return the modified row for the
 * caller to persist. The Remove methods check that the row exists before deleting anything, then
 * delete dependent data and the row itself. The GetReviewer methods compare the new assignee with
 * the current review users to decide which Reviewer row, if any, to remove or add.
 */
namespace DatalayerFs.DataQueries
{
    using System;
    using System.Collections.Generic;

    using Codice.CM.Common;
    using DatalayerFs.Caches;
    using DatalayerFs.FindConditions;
    using DatalayerFs.Serializers;
    using DatalayerFs.Serializers.Names;

    internal static class ReviewStore
    {
        internal static ReviewRow BuildReviewToUpdate(
            uint orgId,
            RepId repId,
            int id,
            string title,
            int targetId,
            byte status,
            byte targetType,
            DateTime modified,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryReviewsFile(orgId, repId);
            ReviewRow review = ReviewReader.ReadFirst(new FindByReviewId(id), storageFile);
            if (ReviewRow.IsEmpty(ref review))
                throw new Exception(string.Format("Review with ID {0} not found.", id));

            LockedStorageFile titlesFile = storageFiles.GetRepositoryReviewTitlesFile(orgId, repId);
            string currentTitle = NameReader.ReadName(review.TitleOffset, titlesFile);
            // The title is written again only when it has changed, and the row then points to the
            // new offset. An unchanged title keeps its existing offset.
            if (currentTitle != title)
                review.TitleOffset = NameWriter.Write(title, titlesFile);

            review.TargetId = targetId;
            review.TargetType = targetType;
            review.Status = status;
            // Values are stored as ticks. BuildReviewToUpdate does not convert modified to UTC, so
            // the caller must pass a UTC value.
            review.ModifiedTimestamp = modified.Ticks;
            return review;
        }

        internal static ReviewCommentRow BuildReviewCommentToUpdate(
            uint orgId,
            RepId repId,
            int id,
            int reviewId,
            int revisionId,
            string locationSpec,
            string commentText,
            DateTime timestamp,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            IMemoryMappedStorageFile storageFile = storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);
            ReviewCommentRow reviewComment = ReviewCommentReader.ReadFirst(new FindByReviewCommentId(id), storageFile);
            if (ReviewCommentRow.IsEmpty(ref reviewComment))
                throw new Exception(string.Format("Review comment with ID {0} not found.", id));

            reviewComment.Timestamp = timestamp.Ticks;
            reviewComment.ReviewId = reviewId;
            reviewComment.RevisionId = revisionId;

            LockedStorageFile specsFile = storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId);
            string currentLocation = NameReader.ReadName(reviewComment.LocationSpecOffset, specsFile);
            // The location spec follows the same rule as review titles and is written to the specs
            // file only when it differs from the stored text.
            if (currentLocation != locationSpec)
                reviewComment.LocationSpecOffset = NameWriter.Write(locationSpec, specsFile);

            // Comment text is stored apart from the row and indexed through the blob index. It is
            // rewritten only when it differs, using the cache returned for updates.
            if (!IsSameReviewCommentText(
                    orgId, repId, reviewComment.Id, commentText, storageFiles, blobIndexCache))
                CommentWriter.UpdateComment(
                    orgId, repId, reviewComment.Id, commentText,
                    storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                    blobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                    storageFiles);

            return reviewComment;
        }

        internal static void RemoveReview(
            uint orgId, RepId repId, int reviewId, StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            IMemoryMappedStorageFile reviewsFile = storageFiles.GetRepositoryReviewsFile(orgId, repId);

            // The existence check comes before any deletion, so a missing id throws and leaves
            // every file untouched.
            long offset = ReviewReader.ReadOffset(reviewId, reviewsFile);
            if (offset == -1)
                throw new Exception(string.Format("Review with ID {0} not found.", reviewId));

            IMemoryMappedStorageFile reviewCommentsFile = storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);
            // The comment rows for the review are deleted first. Their returned offsets are then
            // used to delete the matching comment text through the blob index.
            HashSet<int> commentFileOffsets = ReviewCommentWriter.Delete(
                new FindByReviewCommentReviewId(reviewId), reviewCommentsFile);

            CommentWriter.DeleteComments(commentFileOffsets,
                storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                blobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            ReviewUserWriter.Delete(new FindByReviewUserReviewId(reviewId),
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId),
                false);

            // The review row is deleted last, after its comments and review users, which all refer
            // to it by review id.
            ObjectRemover.Delete(offset, reviewsFile);
        }

        internal static void RemoveReviewComment(
            uint orgId, RepId repId, int reviewCommentId,
            StorageFiles storageFiles, BlobIndexCache blobIndexCache)
        {
            IMemoryMappedStorageFile reviewCommentsFile = storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

            long offset = ReviewCommentReader.ReadFirstOffset(
                reviewCommentId, reviewCommentsFile);

            if (offset == -1)
            {
                throw new Exception(string.Format("Review comment with ID {0} not found.", reviewCommentId));
            }

            // The row is deleted before its text, and the text is found by the comment id rather
            // than by the file offset.
            ObjectRemover.Delete(offset, reviewCommentsFile);

            CommentWriter.DeleteComment(
                reviewCommentId,
                storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                blobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));
        }

        static bool IsSameReviewCommentText(
            uint orgId, RepId repId, int objId, string newCommentText,
            StorageFiles storageFiles, BlobIndexCache blobIndexCache)
        {
            List<int> objIds = new List<int>() { objId };
            // The current text is read through the read cache, not the update cache used by
            // CommentWriter.
            List<string> currentComments = CommentReader.ReadComments(
                orgId, repId, objIds,
                blobIndexCache.GetRepositoryCache(orgId, repId), storageFiles);

            // The text counts as unchanged only when exactly one stored comment exists and it
            // equals the new text. A missing comment therefore leads to a write.
            return currentComments.Count == 1 && currentComments[0] == newCommentText;
        }

        internal static ReviewUserRow GetReviewerToDelete(
            int assigneeId,
            List<ReviewUserRow> reviewUsers)
        {
            // Remove the reviewer previously set as assignee only if there are no
            // additional reviewers, otherwise the change in the assignee remains
            // and adds the new assignee as a reviewer

            if (reviewUsers.Count == 0)
                return ReviewUserRow.Empty;

            if (reviewUsers.Count != 1
                || reviewUsers[0].Type != (byte)ReviewUserRow.UserType.Reviewer)
                return ReviewUserRow.Empty;

            if (assigneeId != -1
                && reviewUsers[0].UserId == assigneeId)
                return ReviewUserRow.Empty;

            return reviewUsers[0];
        }

        internal static ReviewUserRow GetReviewerToAdd(
            int reviewId,
            int assigneeId,
            List<ReviewUserRow> reviewUsers)
        {
            // An assignee of -1 means none, so no row is added.
            if (assigneeId == -1)
                return ReviewUserRow.Empty;

            // The user is added only when they are not already a Reviewer. Rows of another type
            // for the same user do not count.
            if (ContainsReviewer(assigneeId, reviewUsers))
                return ReviewUserRow.Empty;

            return new ReviewUserRow(reviewId, assigneeId,
                (byte)ReviewUserRow.UserType.Reviewer, 0);
        }

        static bool ContainsReviewer(
            int userId,
            List<ReviewUserRow> reviewUsers)
        {
            foreach (ReviewUserRow user in reviewUsers)
            {
                if (user.UserId == userId &&
                    user.Type == (byte)ReviewUserRow.UserType.Reviewer)
                    return true;
            }

            return false;
        }
    }
}
