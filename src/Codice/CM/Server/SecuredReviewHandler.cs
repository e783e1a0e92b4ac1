/*
 * Decorator that implements the review interface by passing every call, with its arguments
 * unchanged, to the IReviewHandler given to Chain. Until something is chained, calls return a
 * default instead: null for object results, -1 for new comment ids, and nothing for void
 * operations. Lifecycle calls are passed on only when the chained handler is also an ICmService,
 * so Chain must run before SetGarage and InitService for those calls to reach it.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace Codice.CM.Server
{
    public class SecuredReviewHandler : MarshalByRefObject, IChain,
        IReviewHandler, ICmService
    {
        /// <summary>
        /// A null lease keeps this remoting object alive without expiry.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        public void Chain(
            Object dst,
            String interfaceName)
        {
            // Keeps only the first handler chained under this name; later calls cannot replace it.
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
            // Passed on only if the chained handler takes part in the service lifecycle; otherwise
            // nothing happens.
            if (mChained is ICmService)
            {
                ((ICmService)mChained).SetGarage(garage);
            }
        }

        // Summary:
        //     Initializes service.
        public void InitService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).InitService();
            }
        }

        // Summary:
        //     Shutdown service.
        public void ShutdownService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).ShutdownService();
            }
        }

        public ReviewInfo CreateReview(
            RepId repId,
            ReviewInfo rwInfo)
        {
            // With nothing chained, this returns null instead of a created review.
            if (mChained != null)
                return mChained.CreateReview(repId, rwInfo);

            return null;
        }

        public void DeleteReview(
            RepId repId,
            long reviewId)
        {
            if (mChained != null)
                mChained.DeleteReview(repId, reviewId);
        }

        public ReviewInfo EditReview(
            RepId repId,
            ReviewInfo editedReview)
        {
            // Returns null when unchained, the same as when the chained handler itself returns
            // null.
            if (mChained == null)
                return null;

            return mChained.EditReview(repId, editedReview);
        }

        public ReviewCommentInfo CreateComment(
            RepId repId,
            ReviewCommentInfo commentInfo)
        {
            if (mChained != null)
                return mChained.CreateComment(repId, commentInfo);

            return null;
        }

        public void DeleteComment(
            RepId repId,
            long commentId)
        {
            if (mChained != null)
                mChained.DeleteComment(repId, commentId);
        }

        public ReviewCommentInfo EditComment(
            RepId repId,
            ReviewCommentInfo editedComment)
        {
            if (mChained == null)
                return null;

            return mChained.EditComment(repId, editedComment);
        }

        /// <summary>
        /// Returns null both when unchained and when the chained handler finds no object, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public ObjectInRepInfo GetObjectFromId(
            RepId repId,
            long objId)
        {
            if (mChained != null)
                return mChained.GetObjectFromId(repId, objId);

            return null;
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
            // Returns -1 as the id when nothing is chained.
            if (mChained == null)
                return -1;

            return mChained.CreateCodeReviewComment(
                repId, reviewId, comment, type, revisionId, locationSpec, changesetId);
        }

        public long CreateCodeReviewCommentReply(
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type)
        {
            if (mChained == null)
                return -1;

            return mChained.CreateCodeReviewCommentReply(
                repId, parentCommentId, comment, type);
        }

        public void SetCodeReviewCommentAppliedInChangeset(
            RepId repId,
            long codeReviewCommentId,
            long changesetId)
        {
            // Does nothing when unchained.
            if (mChained == null)
                return;

            mChained.SetCodeReviewCommentAppliedInChangeset(
                repId, codeReviewCommentId, changesetId);
        }

        /// <summary>
        /// Target of every forwarded call; null until Chain succeeds.
        /// </summary>
        IReviewHandler mChained;
    }
}
