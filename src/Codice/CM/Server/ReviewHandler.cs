/*
 * Server-side implementation of the review operations: creating, editing and deleting code reviews
 * and their comments, and resolving the object a review targets. New reviews and comments take
 * their owner from the current call context and are created through the security object creator,
 * which returns the new id. Edits and deletions go straight to the data store, and lookups go to
 * the data query layer. Comment edits use the stored timestamp as an optimistic concurrency check.
 * The ICmService lifecycle here only toggles an initialised flag, and Chain records the first
 * IReviewHandler offered.
 */
using System;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using SecurityManager;

namespace Codice.CM.Server
{
    public partial class ReviewHandler : MarshalByRefObject, IChain,
        IReviewHandler, ICmService
    {
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it is not collected by
        /// lease expiry.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(
            Object dst,
            String interfaceName)
        {
            // Only the first object chained under the IReviewHandler name is kept; other names and
            // later calls are ignored.
            if (interfaceName == "IReviewHandler" && mChained == null)
            {
                mChained = (IReviewHandler)dst;
            }
        }

        // Summary:
        //     Set the service where the service lives.
        //
        // Parameters:
        //   garage:
        //     Parent CmGarage.
        public void SetGarage(
            ServiceGarage garage)
        {
        }

        // Summary:
        //     Initializes service.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InitService()
        {
            // Synchronized lets only one caller at a time run this check, and repeated calls do
            // nothing until ShutdownService clears the flag.
            if (mbIsInitialized)
                return;

            mbIsInitialized = true;
        }

        // Summary:
        //     Shutdown service.
        public void ShutdownService()
        {
            mbIsInitialized = false;
        }

        public ReviewInfo CreateReview(
            RepId repId,
            ReviewInfo review)
        {
            // Any owner sent by the client is overwritten with the calling user before the review
            // is created.
            review.Owner = CmCallContext.Current.GetUser();

            // The returned id is written back, so the caller gets the same ReviewInfo instance
            // with its id filled in.
            review.Id = SecurityFactory.GetObjectCreator().CreateReview(
                repId,
                review.Title,
                review.TargetId,
                review.StatusId,
                review.Assignee,
                (Int32)review.TargetType,
                SystemDateTime.GetDateTime(),
                review.Owner);

            // The usage event is recorded only after creation has returned.
            TrackEvent.CreateReview(repId);

            return review;
        }

        public void DeleteReview(
            RepId repId,
            long reviewId)
        {
            DataStoreFactory.Get().RemoveReview(repId, reviewId);
        }

        public ReviewInfo EditReview(
            RepId repId,
            ReviewInfo review)
        {
            // Every editable field is written together with the current time; that time is not set
            // on the ReviewInfo that is returned.
            DataStoreFactory.Get().UpdateReview(
                repId,
                review.Id,
                review.Title,
                review.TargetId,
                review.StatusId,
                review.Assignee,
                (Int32)review.TargetType,
                SystemDateTime.GetDateTime());

            return review;
        }

        public ReviewCommentInfo CreateComment(
            RepId repId,
            ReviewCommentInfo comment)
        {
            // As with reviews, the owner comes from the call context and not from the client.
            comment.Owner = CmCallContext.Current.GetUser();

            comment.Id = SecurityFactory.GetObjectCreator().CreateReviewComment(
                repId,
                comment.ReviewId,
                comment.RevisionId,
                comment.LocationSpec,
                comment.Comment,
                comment.Owner);

            return comment;
        }

        public void DeleteComment(
            RepId repId,
            long commentId)
        {
            DataStoreFactory.Get().RemoveReviewComment(repId, commentId);
        }

        public ReviewCommentInfo EditComment(
            RepId repId,
            ReviewCommentInfo editedComment)
        {
            // The edit is accepted only if the client's timestamp equals the stored one. A comment
            // that was deleted, or changed since the client read it, raises COMMENT_OUT_OF_DATE.
            ReviewCommentInfo currentMetadata =
                DataQueryFactory.Get().GetReviewCommentInfo(repId, editedComment.Id);

            if (currentMetadata == null ||
                currentMetadata.UtcTimeStamp != editedComment.UtcTimeStamp)
            {
                throw new CmException("COMMENT_OUT_OF_DATE");
            }

            // The new timestamp is stored and returned, so the next edit must start from the
            // returned comment to pass the check.
            editedComment.UtcTimeStamp = SystemDateTime.GetDateTime();

            DataStoreFactory.Get().UpdateReviewComment(
                repId,
                editedComment.Id,
                editedComment.ReviewId,
                editedComment.RevisionId,
                editedComment.LocationSpec,
                editedComment.Comment,
                editedComment.UtcTimeStamp);

            return editedComment;
        }

        public long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId)
        {
            // The comment text is checked before anything is created.
            Datalayer.CheckCommentLimit(comment);

            // Passing -1 as the parent id makes this a top-level comment; replies pass their
            // parent's id in that position.
            return SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                repId,
                reviewId,
                -1,
                comment,
                type,
                revisionId,
                locationSpec,
                changesetId,
                CmCallContext.Current.GetUser());
        }

        public long CreateCodeReviewCommentReply(
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type)
        {
            // A reply takes its review, revision, location and changeset from its parent, so the
            // parent must still exist.
            CodeReviewCommentInfo parentComment =
                DataQueryFactory.Get().GetCodeReviewCommentInfo(repId, parentCommentId);

            if (parentComment == null)
                throw new CmException("PARENT_COMMENT_OUT_DATE");

            Datalayer.CheckCommentLimit(comment);

            // Only the text and type come from the caller; every placement field is copied from
            // the parent comment.
            return SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                repId,
                parentComment.ReviewId,
                parentComment.Id,
                comment,
                type,
                parentComment.RevisionId,
                parentComment.LocationSpec,
                parentComment.ChangesetId,
                CmCallContext.Current.GetUser());
        }

        public void SetCodeReviewCommentAppliedInChangeset(
            RepId repId,
            long codeReviewCommentId,
            long changesetId)
        {
            DataStoreFactory.Get().SetCodeReviewCommentAppliedInChangeset(
                repId,
                codeReviewCommentId,
                changesetId);
        }

        /// <summary>
        /// Reads the object that a review targets (a branch or a changeset) or the review itself;
        /// null when the id names no such object.
        /// </summary>
        public ObjectInRepInfo GetObjectFromId(
            RepId repId,
            long objId)
        {
            // The object's type is read first and selects which query loads it, and that query
            // then reads the same id again.
            ObjectType objType = DataQueryFactory.Get().GetObjectType(repId, objId);

            switch (objType)
            {
                case ObjectType.Branch:
                    return DataQueryFactory.Get().GetBranchInfo(repId, objId);

                case ObjectType.ChangeSet:
                    return DataQueryFactory.Get().FindChangesetByObjectId(repId, objId);

                case ObjectType.Review:
                    return DataQueryFactory.Get().GetReviewInfo(repId, objId);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Set at most once, by Chain.
        /// </summary>
        IReviewHandler mChained;
        /// <summary>
        /// Set by InitService and cleared by ShutdownService.
        /// </summary>
        bool mbIsInitialized;
    }
}
