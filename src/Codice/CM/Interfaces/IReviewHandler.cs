/*
 * Handles code reviews in a repository: reviews and their comments are created, edited and deleted
 * through info objects, and an object id resolves to an ObjectInRepInfo.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IReviewHandler
    {
        ReviewInfo CreateReview(RepId repId, ReviewInfo rwInfo);
        void DeleteReview(RepId repId, long reviewId);
        ReviewInfo EditReview(RepId repId, ReviewInfo editedReview);

        ReviewCommentInfo CreateComment(RepId repId, ReviewCommentInfo commentInfo);
        void DeleteComment(RepId repId, long commentId);
        ReviewCommentInfo EditComment(RepId repId, ReviewCommentInfo editedComment);

        ObjectInRepInfo GetObjectFromId(RepId repId, long objId);
        
        /// <summary>
        /// Unlike CreateComment, which takes and returns a ReviewCommentInfo, this takes plain
        /// fields and returns a long. A reply needs only the parent comment id, not a revision,
        /// location or changeset.
        /// </summary>
        long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId);

        long CreateCodeReviewCommentReply(
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type);

        void SetCodeReviewCommentAppliedInChangeset(
            RepId repId,
            long codeReviewCommentId,
            long changesetId);
    }
}
