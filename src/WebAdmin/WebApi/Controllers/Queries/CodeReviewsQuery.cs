/*
 * Reads and edits code reviews and their comments in one repository for a session SEID, converting
 * between API models and review info objects. Reads run a Query through ObjectFinder, resolve all
 * owner and assignee SEIDs and all needed branch names or item ids in one batch each, and then map
 * every result through the static Build methods using those lookups. Writes go to the
 * IReviewHandler service, always wrapped in AuthenticatedCall.Run with the caller's SEID. Updates
 * first reload the current ReviewInfo or ReviewCommentInfo and return false when it is gone, and
 * Create returns -1 when the reviewed object cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class CodeReviewsQuery : ICodeReviewsQuery
    {
        IEnumerable<CodeReviewModel> ICodeReviewsQuery.GetAll(RepId repId, CodeReviewFilter filter, SEID seid)
        {
            return GetReviews(repId, QueryBuilder.BuildCodeReviewQuery(filter, seid), seid);
        }

        CodeReviewModel ICodeReviewsQuery.Get(RepId repId, int reviewId, SEID seid)
        {
            IEnumerable<CodeReviewModel> reviews = GetReviews(
                repId, QueryBuilder.BuildCodeReviewByIdQuery(reviewId), seid);

            if (reviews == null || reviews.Count() == 0)
                return null;

            // Comments are fetched only for this single-review lookup, so reviews returned by
            // GetAll leave Comments unset.
            CodeReviewModel review = reviews.First();
            review.Comments = GetReviewComments(repId, reviewId, seid);

            return review;
        }

        long ICodeReviewsQuery.Create(RepId repId, CreateCodeReviewModel model, SEID seid)
        {
            // -1 means the branch or changeset could not be resolved and is handed straight back
            // to the caller without creating anything.
            long targetId = GetObjectId(repId, model.Object, seid);
            if (targetId == -1)
                return -1;

            SEID assignee = mSeidNameResolver.ResolveSeidFromName(model.Assignee);

            // TargetType is cast from the model's enum by numeric value, and StatusId stores the
            // number that GetStatus later maps back: 0 under review, 1 reviewed, 2 rework
            // required.
            ReviewInfo review = new ReviewInfo
            {
                RepId = repId,
                Title = model.Title,
                Assignee = assignee,
                TargetId = targetId,
                TargetType = (ObjectType)model.Object.Type,
                StatusId = (int)model.Status
            };

            return AuthenticatedCall.Run(seid, () => GetReviewHandler().CreateReview(
                repId, review)).Id;
        }

        bool ICodeReviewsQuery.Update(RepId repId, int reviewId, UpdateCodeReviewModel model, SEID seid)
        {
            // Reloading the stored review means fields the update model lacks, such as target and
            // owner, are sent back to EditReview unchanged.
            ReviewInfo reviewInfo = GetReviewInfoById(repId, reviewId, seid);
            if (reviewInfo == null)
                return false;

            SEID assignee = mSeidNameResolver.ResolveSeidFromName(model.Assignee);

            reviewInfo.Title = model.Title;
            reviewInfo.StatusId = (int)model.Status;
            // A name that resolves to null keeps the current assignee, whereas title and status
            // are always overwritten from the model.
            if (assignee != null)
                reviewInfo.Assignee = assignee;

            AuthenticatedCall.Run(seid, () => GetReviewHandler().EditReview(
                repId, reviewInfo));

            return true;
        }

        void ICodeReviewsQuery.Remove(RepId repId, int reviewId, SEID seid)
        {
            AuthenticatedCall.Run(seid, () => GetReviewHandler().DeleteReview(repId, reviewId));
        }

        long ICodeReviewsQuery.CreateComment(
            RepId repId, int reviewId, CreateCodeReviewCommentModel model, SEID seid)
        {
            ReviewCommentInfo comment = new ReviewCommentInfo
            {
                RepId = repId,
                ReviewId = reviewId,
                RevisionId = model.RevisionId,
                LocationSpec = model.LocationSpec,
                Comment = model.CommentText
            };

            return AuthenticatedCall.Run(seid, () => GetReviewHandler().CreateComment(
                repId, comment).Id);
        }

        bool ICodeReviewsQuery.UpdateComment(RepId repId, int commentId, string newComment, SEID seid)
        {
            // Only the comment text changes; revision and location are sent back exactly as
            // loaded.
            ReviewCommentInfo commentObject = GetReviewCommentInfoById(repId, commentId, seid);
            if (commentObject == null)
                return false;

            commentObject.Comment = newComment;

            AuthenticatedCall.Run(seid, () => GetReviewHandler().EditComment(repId, commentObject));

            return true;
        }

        void ICodeReviewsQuery.RemoveComment(RepId repId, int commentId, SEID seid)
        {
            AuthenticatedCall.Run(seid, () => GetReviewHandler().DeleteComment(repId, commentId));
        }

        IEnumerable<CodeReviewModel> GetReviews(RepId repId, Query query, SEID seid)
        {
            // The results are enumerated once for SEIDs, once for branch ids, and again by the
            // returned lazy Select. Model building, and any exception from GetStatus or the
            // dictionary lookups, therefore happens only when the caller enumerates.
            IEnumerable<ReviewInfo> reviews = ObjectFinder.FindObjects<ReviewInfo>(repId, query, seid);

            // One batch call resolves every owner and assignee, so BuildCodeReviewModel can index
            // solvedSeids directly; the indexer throws KeyNotFoundException for any SEID missing
            // from the result.
            Dictionary<SEID, string> solvedSeids = mSeidNameResolver.ResolveSeidNames(GetReviewSeids(reviews));
            // Only branch targets need names; changeset targets are shown by their number.
            Dictionary<long, string> branchNames = ObjectFinder.GetBranchNames(repId, GetBranchIds(reviews), seid);

            return reviews.Select(review => BuildCodeReviewModel(review, solvedSeids, branchNames));
        }

        static ReviewInfo GetReviewInfoById(RepId repId, int reviewId, SEID seid)
        {
            IEnumerable<ReviewInfo> reviews = ObjectFinder.FindObjects<ReviewInfo>(
                repId, QueryBuilder.BuildCodeReviewByIdQuery(reviewId), seid);

            if (reviews != null && reviews.Count() != 0)
                return reviews.First();

            return null;
        }

        /// <summary>
        /// A branch spec is a branch name and resolves to the branch id. A changeset spec must
        /// parse as a long: "42" becomes 42 and the changeset's number is returned, while "abc" or
        /// an unknown changeset gives -1. Any other type also gives -1.
        /// </summary>
        static long GetObjectId(RepId repId, CodeReviewObject reviewedObject, SEID seid)
        {
            if (reviewedObject.Type == CodeReviewObject.TypeEnum.Branch)
            {
                BranchInfo branch = ObjectFinder.FindBranch(repId, reviewedObject.Spec, seid);
                if (branch == null)
                    return -1;

                return branch.Id;
            }

            if (reviewedObject.Type == CodeReviewObject.TypeEnum.Changeset)
            {
                long changesetId;
                if (!long.TryParse(reviewedObject.Spec, out changesetId))
                    return -1;

                ChangesetInfo changeset = ObjectFinder.FindChangeset(repId, changesetId, seid);
                if (changeset == null)
                    return -1;

                // Returns ChangesetId rather than the object id, so that BuildCodeReviewObject can
                // print TargetId back as the same spec.
                return changeset.ChangesetId;
            }

            return -1;
        }

        static ReviewCommentInfo GetReviewCommentInfoById(RepId repId, int commentId, SEID seid)
        {
            IEnumerable<ReviewCommentInfo> commentNode = ObjectFinder.FindObjects<ReviewCommentInfo>(
                repId, QueryBuilder.BuildCodeReviewCommentByIdQuery(commentId), seid);

            if (commentNode != null && commentNode.Count() != 0)
                return commentNode.First();

            return null;
        }

        IEnumerable<CodeReviewCommentModel> GetReviewComments(RepId repId, int reviewId, SEID seid)
        {
            Query query = QueryBuilder.BuildCodeReviewCommentsQuery(reviewId);
            IEnumerable<ReviewCommentInfo> comments = ObjectFinder.FindObjects<ReviewCommentInfo>(repId, query, seid);

            Dictionary<SEID, string> solvedSeids = mSeidNameResolver.ResolveSeidNames(GetReviewCommentSeids(comments));
            // Revision ids are deduplicated before the batch call, and each comment's RevisionId
            // must then be a key of itemIds when its model is built.
            Dictionary<long, long> itemIds = ObjectFinder.GetItemIds(repId, GetDistinctRevisionIds(comments), seid);

            return comments.Select(comment => BuildCodeReviewCommentModel(comment, solvedSeids, itemIds));
        }

        static IEnumerable<SEID> GetReviewSeids(IEnumerable<ReviewInfo> reviews)
        {
            // Owners are always included and assignees only when set, so the result holds each
            // SEID once and never null from an unassigned review.
            return reviews.Select(review => review.Owner)
                .Union(reviews.Select(review => review.Assignee).Where(assignee => assignee != null))
                .Distinct();
        }

        static IEnumerable<long> GetDistinctRevisionIds(IEnumerable<ReviewCommentInfo> comments)
        {
            return comments.Select(comment => comment.RevisionId).Distinct();
        }

        static IEnumerable<long> GetBranchIds(IEnumerable<ReviewInfo> reviews)
        {
            // These TargetIds are exactly the keys that BuildCodeReviewObject later reads from
            // branchNames.
            return reviews.Where(review => review.TargetType == ObjectType.Branch)
                .Select(review => review.TargetId);
        }

        static IEnumerable<SEID> GetReviewCommentSeids(IEnumerable<ReviewCommentInfo> comments)
        {
            return comments.Select(comment => comment.Owner).Distinct();
        }

        static CodeReviewModel BuildCodeReviewModel(ReviewInfo review, Dictionary<SEID, string> solvedSeids, Dictionary<long, string> branchNames)
        {
            return new CodeReviewModel()
            {
                Id = review.Id,
                Title = review.Title,
                Object = BuildCodeReviewObject(review, branchNames),
                Status = GetStatus(review.StatusId),
                Timestamp = review.UtcTimeStamp,
                Owner = solvedSeids[review.Owner],
                Assignee = review.Assignee == null ? null : solvedSeids[review.Assignee]
            };
        }

        static CodeReviewObject BuildCodeReviewObject(ReviewInfo review, Dictionary<long, string> branchNames)
        {
            CodeReviewObject.TypeEnum reviewType = GetObjectType(review.TargetType);
            // For a branch the spec is its name taken from branchNames; for a changeset it is the
            // number as text, for example 42 becomes "42".
            string spec = reviewType == CodeReviewObject.TypeEnum.Branch ? 
                branchNames[review.TargetId] : review.TargetId.ToString();

            return new CodeReviewObject
            { 
                Spec = spec,
                Type = reviewType
            };
        }

        static CodeReviewCommentModel BuildCodeReviewCommentModel(ReviewCommentInfo comment, Dictionary<SEID, string> solvedSeids, Dictionary<long, long> itemIds)
        {
            return new CodeReviewCommentModel
            {
                Id = comment.Id,
                Owner = solvedSeids[comment.Owner],
                Timestamp = comment.UtcTimeStamp,
                ItemId = itemIds[comment.RevisionId],
                RevisionId = comment.RevisionId,
                LocationSpec = comment.LocationSpec,
                CommentText = comment.Comment
            };
        }

        static CodeReviewModel.StatusEnum GetStatus(int statusId)
        {
            switch (statusId)
            {
                case 0: return CodeReviewModel.StatusEnum.UnderReview;
                case 1: return CodeReviewModel.StatusEnum.Reviewed;
                case 2: return CodeReviewModel.StatusEnum.ReworkRequired;
                    
                // Any other stored id, for example 3, throws NotSupportedException while the
                // review model is being built.
                default: throw new NotSupportedException(
                    string.Format("Unrecognized status ID: {0}", statusId));
            }
        }

        static CodeReviewObject.TypeEnum GetObjectType(ObjectType type)
        {
            switch (type)
            {
                case ObjectType.Branch: return CodeReviewObject.TypeEnum.Branch;
                case ObjectType.ChangeSet: return CodeReviewObject.TypeEnum.Changeset;

                // Only branch and changeset targets are supported, and any other ObjectType throws
                // here.
                default: throw new NotSupportedException(
                    string.Format("Unavailable object ID for code review: {0}", type));
            }
        }

        static IReviewHandler GetReviewHandler()
        {
            // The service is looked up by name on every call, and the explicit cast throws
            // InvalidCastException if the registered service is not an IReviewHandler.
            return (IReviewHandler)ServiceGarage.Get().FindExternalService("ReviewHandler");
        }

        readonly SeidNameResolver mSeidNameResolver = new SeidNameResolver();
    }
}
