/*
 * Reads the code review comments of one repository and turns them into ReviewCommentInfo or
 * CodeReviewCommentInfo objects. Comment rows come from the review comments file. Each row holds
 * an offset into a separate specs file for its location spec, while the comment text is fetched by
 * comment id through CommentReader using the repository's blob index cache. Query methods pick
 * rows in one of four ways: all rows, a generic condition turned into a find condition, a set of
 * review ids, or a single comment id. List queries hand their rows to a builder that batches the
 * spec and text reads. SeidCache turns each OwnerId into the owner SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.DataQueries
{
    internal static class ReviewCommentQuery
    {
        /// <summary>
        /// Reads every comment row of the repository with no filter and builds the plain info
        /// objects.
        /// </summary>
        internal static List<ReviewCommentInfo> GetAllReviewComments(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ReviewCommentRow> comments =
                ReviewCommentReader.ReadAll(storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            return BuildReviewCommentInfoList(orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Builds a find condition from the generic condition, calling
        /// ReviewCommentFindConditionBuilder for each predicate, then reads the matching rows.
        /// </summary>
        internal static List<ReviewCommentInfo> FindReviewComments(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // The finder is created once, outside the lambda, so every predicate's build call
            // reuses the same instance.
            var commentFinder = new CommentFinder(
                orgId, repId, storageFiles, blobIndexCache);

            IFindCondition<ReviewCommentRow> findCondition =
                GenericConditionBuilder<ReviewCommentRow>.BuildFindCondition(
                    genericCondition,
                    ((predicate) =>
                    {
                        return ReviewCommentFindConditionBuilder.BuildFromPredicate(
                            orgId,
                            repId,
                            predicate,
                            commentFinder,
                            storageFiles);
                    }));

            List<ReviewCommentRow> comments =
                ReviewCommentReader.Read(findCondition, storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            return BuildReviewCommentInfoList(orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Filters the same way as FindReviewComments but builds CodeReviewCommentInfo objects.
        /// These also carry the parent comment, type and changeset fields.
        /// </summary>
        internal static List<CodeReviewCommentInfo> FindChangeReviewComments(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            var commentFinder = new CommentFinder(
                orgId, repId, storageFiles, blobIndexCache);

            IFindCondition<ReviewCommentRow> findCondition =
                GenericConditionBuilder<ReviewCommentRow>.BuildFindCondition(
                    genericCondition,
                    ((predicate) =>
                    {
                        return ReviewCommentFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, commentFinder, storageFiles);
                    }));

            List<ReviewCommentRow> comments =
                ReviewCommentReader.Read(findCondition, storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            return BuildCodeReviewCommentInfoList(orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Reads the comments that belong to any of the given review ids.
        /// </summary>
        internal static List<ReviewCommentInfo> GetReviewCommentsFromReviews(
            uint orgId,
            RepId repId,
            List<long> reviewIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ReviewCommentRow> comments = ReviewCommentReader.Read(
                new FindByReviewCommentReviewIds(reviewIds),
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            // Cancellation is checked once, after the row read and before the spec and text reads.
            // A canceled call returns an empty list rather than partial results.
            if (cancelableProcess.IsCanceled())
                return new List<ReviewCommentInfo>();

            return BuildReviewCommentInfoList(
                orgId, repId, comments,
                storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Looks up one comment by id. Returns null for an empty row; otherwise reads that
        /// comment's spec and text individually rather than in batches.
        /// </summary>
        internal static ReviewCommentInfo GetReviewCommentInfo(
            uint orgId,
            RepId repId,
            int reviewCommentId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            ReviewCommentRow comment = ReviewCommentReader.ReadFirst(
                new FindByReviewCommentId(reviewCommentId),
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            // The check comes before the spec and text reads, so an empty row's offset is never
            // used.
            if (ReviewCommentRow.IsEmpty(ref comment))
                return null;

            string locationSpec = GetLocationSpec(
                orgId, repId, comment.LocationSpecOffset, storageFiles);

            string commentText = GetCommentText(
                orgId, repId, reviewCommentId, storageFiles, blobIndexCache);

            return BuildSingleReviewCommentInfo(
                repId, ref comment,
                seidCache.GetRepositorySeid(orgId, repId, comment.OwnerId),
                locationSpec,
                commentText);
        }

        /// <summary>
        /// Same as GetReviewCommentInfo, but returns the code review variant with its extra fields.
        /// </summary>
        internal static CodeReviewCommentInfo GetCodeReviewCommentInfo(
            uint orgId,
            RepId repId,
            int reviewCommentId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            ReviewCommentRow comment = ReviewCommentReader.ReadFirst(
                new FindByReviewCommentId(reviewCommentId),
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            if (ReviewCommentRow.IsEmpty(ref comment))
                return null;

            string locationSpec = GetLocationSpec(
                orgId, repId, comment.LocationSpecOffset, storageFiles);

            string commentText = GetCommentText(
                orgId, repId, reviewCommentId, storageFiles, blobIndexCache);

            return BuildSingleCodeReviewCommentInfo(
                repId, ref comment,
                seidCache.GetRepositorySeid(orgId, repId, comment.OwnerId),
                locationSpec,
                commentText);
        }

        /// <summary>
        /// Gathers ids and spec offsets in row order, reads all specs and all texts in one batch
        /// each, then pairs them back with the rows by position.
        /// </summary>
        static List<ReviewCommentInfo> BuildReviewCommentInfoList(
            uint orgId,
            RepId repId,
            List<ReviewCommentRow> comments,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> reviewCommentIds = new List<int>();
            List<long> locationSpecOffsets = new List<long>();

            foreach (var comment in comments)
            {
                reviewCommentIds.Add(comment.Id);
                locationSpecOffsets.Add(comment.LocationSpecOffset);
            }

            // The loop below indexes locationSpecs and commentsText by i, so both readers must
            // return one entry per input in input order. For example, rows with ids [3, 8] need
            // texts [text of 3, text of 8].
            List<string> locationSpecs = NameReader.ReadNamesList(
                locationSpecOffsets, storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
            List<string> commentsText = CommentReader.ReadComments(
                orgId,
                repId,
                reviewCommentIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            List<ReviewCommentInfo> results =
                new List<ReviewCommentInfo>(comments.Count);

            for (int i = 0; i < comments.Count; ++i)
            {
                ReviewCommentRow comment = comments[i];

                // The owner SEID is resolved per comment from its OwnerId through SeidCache.
                results.Add(BuildSingleReviewCommentInfo(
                    repId,
                    ref comment,
                    seidCache.GetRepositorySeid(
                        orgId, repId, comment.OwnerId),
                    locationSpecs[i],
                    commentsText[i]));
            }

            return results;
        }

        /// <summary>
        /// Mirrors BuildReviewCommentInfoList step for step, except that it builds
        /// CodeReviewCommentInfo objects.
        /// </summary>
        static List<CodeReviewCommentInfo> BuildCodeReviewCommentInfoList(
            uint orgId,
            RepId repId,
            List<ReviewCommentRow> comments,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> reviewCommentIds = new List<int>();
            List<long> locationSpecOffsets = new List<long>();

            foreach (var comment in comments)
            {
                reviewCommentIds.Add(comment.Id);
                locationSpecOffsets.Add(comment.LocationSpecOffset);
            }

            List<string> locationSpecs = NameReader.ReadNamesList(
                locationSpecOffsets, storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
            List<string> commentsText = CommentReader.ReadComments(
                orgId,
                repId,
                reviewCommentIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            List<CodeReviewCommentInfo> results =
                new List<CodeReviewCommentInfo>(comments.Count);

            for (int i = 0; i < comments.Count; ++i)
            {
                ReviewCommentRow comment = comments[i];

                results.Add(BuildSingleCodeReviewCommentInfo(
                    repId,
                    ref comment,
                    seidCache.GetRepositorySeid(
                        orgId, repId, comment.OwnerId),
                    locationSpecs[i],
                    commentsText[i]));
            }

            return results;
        }

        static ReviewCommentInfo BuildSingleReviewCommentInfo(
            RepId repId,
            ref ReviewCommentRow comment,
            SEID owner,
            string locationSpec,
            string commentText)
        {
            ReviewCommentInfo result = new ReviewCommentInfo();
            result.Id = comment.Id;
            result.RepId = repId;
            // The GUID comes from ReviewCommentRow.GetGuid rather than straight from a field of
            // the row.
            result.GUID = ReviewCommentRow.GetGuid(ref comment);
            result.FIdOwner = comment.OwnerId;
            result.Owner = owner;
            // The ACL id is set to 0 for every comment instead of being taken from the row.
            result.FIdAcl = 0;
            // The stored timestamp is read as a tick count, and Kind is left unspecified.
            result.UtcTimeStamp = new System.DateTime(comment.Timestamp);
            result.ReviewId = comment.ReviewId;
            result.RevisionId = comment.RevisionId;
            result.LocationSpec = locationSpec;
            result.Comment = commentText;
            return result;
        }

        static CodeReviewCommentInfo BuildSingleCodeReviewCommentInfo(
            RepId repId,
            ref ReviewCommentRow comment,
            SEID owner,
            string locationSpec,
            string commentText)
        {
            CodeReviewCommentInfo result = new CodeReviewCommentInfo();
            result.Id = comment.Id;
            result.RepId = repId;
            result.GUID = ReviewCommentRow.GetGuid(ref comment);
            result.FIdOwner = comment.OwnerId;
            result.Owner = owner;
            result.FIdAcl = 0;
            result.UtcTimeStamp = new System.DateTime(comment.Timestamp);
            result.ReviewId = comment.ReviewId;
            result.RevisionId = comment.RevisionId;
            result.LocationSpec = locationSpec;
            result.Comment = commentText;
            result.ParentCommentId = comment.ParentCommentId;
            // The stored Type number is cast straight to CodeReviewCommentType with no range
            // check, so a number outside the enum passes through as an unnamed value.
            result.Type = (CodeReviewCommentType)comment.Type;
            result.ChangesetId = comment.ChangesetId;
            result.AppliedInChangesetId = comment.AppliedInChangesetId;
            return result;
        }

        /// <summary>
        /// Wraps the batch reader for a single id and takes the first entry, so it relies on
        /// ReadComments returning one string per requested id.
        /// </summary>
        static string GetCommentText(
            uint orgId,
            RepId repId,
            int reviewCommentId,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<string> commentTextList = CommentReader.ReadComments(
                orgId,
                repId,
                new List<int>{ reviewCommentId },
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            return commentTextList[0];
        }

        /// <summary>
        /// Reads the location spec string stored at the given offset in the review comment specs
        /// file.
        /// </summary>
        static string GetLocationSpec(
            uint orgId,
            RepId repId,
            long locationSpecOffset,
            StorageFiles storageFiles)
        {
            return NameReader.ReadName(
                locationSpecOffset,
                storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
        }
    }
}
