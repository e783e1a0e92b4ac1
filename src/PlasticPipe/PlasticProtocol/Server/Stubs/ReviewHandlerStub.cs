/*
 * Serves the code review calls of the Plastic binary protocol by turning each request into a call
 * on an IReviewHandler. Handles accepts any method in the range from CreateReview to
 * GetObjectFromId, plus three code review comment methods checked one by one. ProcessMessage
 * switches on the method. Each private method deserializes its request message and calls
 * finished.Notify. It then calls the handler with the request's RepId and other fields and wraps
 * any result in a response message.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;
using System;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal partial class ReviewHandlerStub : IStub
    {
        /// <summary>
        /// The range ends at GetObjectFromId, so the three code review comment methods are admitted
        /// by Handles through explicit comparisons rather than through the range.
        /// </summary>
        internal ReviewHandlerStub(IReviewHandler handler)
        {
            mReviewHandler = handler;

            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateReview;
            mMethodRange.End = PlasticMethods.GetObjectFromId;
        }

        /// <summary>
        /// The extra methods are tested one by one with ==, so another method outside the range
        /// needs a clause here as well as a case in ProcessMessage.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method)
                || method == PlasticMethods.CreateCodeReviewComment
                || method == PlasticMethods.CreateCodeReviewCommentReply
                || method == PlasticMethods.SetCodeReviewCommentAppliedInChangeset;
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Every handler below passes the request's RepId as the first argument to the review
            // handler.
            switch (method)
            {
                case PlasticMethods.CreateReview:
                    return CreateReview(reader, finished);
                case PlasticMethods.DeleteReview:
                    return DeleteReview(reader, finished);
                case PlasticMethods.EditReview:
                    return EditReview(reader, finished);
                case PlasticMethods.CreateComment:
                    return CreateComment(reader, finished);
                case PlasticMethods.DeleteComment:
                    return DeleteComment(reader, finished);
                case PlasticMethods.EditComment:
                    return EditComment(reader, finished);
                // GetObjectFromId sits at the end of the range.
                case PlasticMethods.GetObjectFromId:
                    return GetObjectFromId(reader, finished);
                case PlasticMethods.CreateCodeReviewComment:
                    return CreateCodeReviewComment(reader, finished);
                case PlasticMethods.CreateCodeReviewCommentReply:
                    return CreateCodeReviewCommentReply(reader, finished);
                case PlasticMethods.SetCodeReviewCommentAppliedInChangeset:
                    return SetCodeReviewCommentAppliedInChangeset(reader, finished);
            }

            // Reached for any method without a case, which can include a range member that Handles
            // accepted; nothing is read and Notify is not called on this path.
            return null;
        }

        /// <summary>
        /// Deserialize must come before Notify, since the reader is not used after the read is
        /// reported finished.
        /// </summary>
        INetworkMessage CreateReview(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateReviewMessage message = new CreateReviewMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The ReviewInfo sent back is the one returned by the handler, not the one received in
            // the request.
            ReviewInfo reviewResult =
                mReviewHandler.CreateReview(message.RepId, message.ReviewInfo);

            ReviewInfoResponseMessage outMessage = new ReviewInfoResponseMessage();

            outMessage.ReviewInfo = reviewResult;

            return outMessage;
        }

        INetworkMessage DeleteReview(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteReviewMessage message = new DeleteReviewMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Deletes reply with an empty VoidMessage; a failure reaches the caller only as an
            // exception propagating out of ProcessMessage.
            mReviewHandler.DeleteReview(message.RepId, message.ReviewId);

            return new VoidMessage();
        }

        INetworkMessage EditReview(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditReviewMessage message = new EditReviewMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Edits return the handler's result using the same response types as the matching
            // create calls, so the client decodes both the same way.
            ReviewInfo reviewResult =
                mReviewHandler.EditReview(message.RepId, message.EditedReview);

            ReviewInfoResponseMessage outMessage = new ReviewInfoResponseMessage();
            outMessage.ReviewInfo = reviewResult;

            return outMessage;
        }

        INetworkMessage CreateComment(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateCommentMessage message = new CreateCommentMessage();
            message.Deserialize(reader);
            finished.Notify();

            ReviewCommentInfo comment = mReviewHandler.CreateComment(
                message.RepId, message.CommentInfo);

            ReviewCommentInfoResponseMessage outMessage = new ReviewCommentInfoResponseMessage();
            outMessage.CommentInfo = comment;

            return outMessage;
        }

        INetworkMessage DeleteComment(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteCommentMessage message = new DeleteCommentMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The comment is identified by RepId and CommentId alone; no review id is read for
            // this call.
            mReviewHandler.DeleteComment(message.RepId, message.CommentId);

            return new VoidMessage();
        }

        INetworkMessage EditComment(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditCommentMessage message = new EditCommentMessage();
            message.Deserialize(reader);
            finished.Notify();

            ReviewCommentInfo comment = mReviewHandler.EditComment(message.RepId, message.EditedComment);

            ReviewCommentInfoResponseMessage outMessage = new ReviewCommentInfoResponseMessage();
            outMessage.CommentInfo = comment;

            return outMessage;
        }

        /// <summary>
        /// Replies with the object of any type that has the id in the repository.
        /// </summary>
        INetworkMessage GetObjectFromId(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectFromIdMessage message = new GetObjectFromIdMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Both ids come straight from the request and are forwarded without any check.
            ObjectInRepInfo objInfo = mReviewHandler.GetObjectFromId(message.RepId, message.ObjId);

            ObjectInRepInfoResponseMessage outMessage = new ObjectInRepInfoResponseMessage();
            outMessage.ObjInfo = objInfo;

            return outMessage;
        }

        INetworkMessage CreateCodeReviewComment(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateCodeReviewCommentMessage message = new CreateCodeReviewCommentMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Seven request fields are forwarded in order, and the handler's returned id is the
            // only data sent back, as an Int64ResponseMessage.
            long id = mReviewHandler.CreateCodeReviewComment(
                message.RepId, message.ReviewId, message.Comment, message.Type,
                message.RevisionId, message.LocationSpec, message.ChangesetId);

            Int64ResponseMessage outMessage = new Int64ResponseMessage();
            outMessage.Response = id;

            return outMessage;
        }

        INetworkMessage CreateCodeReviewCommentReply(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateCodeReviewCommentReplyMessage message = new CreateCodeReviewCommentReplyMessage();
            message.Deserialize(reader);
            finished.Notify();

            // A reply is tied to its parent through ParentCommentId rather than to a review, and
            // like a new comment it returns the new id as a long.
            long id = mReviewHandler.CreateCodeReviewCommentReply(
                message.RepId, message.ParentCommentId, message.Comment, message.Type);

            Int64ResponseMessage outMessage = new Int64ResponseMessage();
            outMessage.Response = id;

            return outMessage;
        }

        INetworkMessage SetCodeReviewCommentAppliedInChangeset(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetCodeReviewCommentAppliedInChangesetMessage message = new SetCodeReviewCommentAppliedInChangesetMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The comment id and changeset id are forwarded unchanged, and the empty reply only
            // tells the client that no exception occurred.
            mReviewHandler.SetCodeReviewCommentAppliedInChangeset(
                message.RepId, message.CodeReviewCommentId, message.ChangesetId);

            return new VoidMessage();
        }

        /// <summary>
        /// Receives every forwarded review call; this stub only moves data between messages and the
        /// handler.
        /// </summary>
        IReviewHandler mReviewHandler;
        /// <summary>
        /// Covers most of what Handles accepts; the three comment methods outside it are checked
        /// separately.
        /// </summary>
        MethodRange mMethodRange;
    }
}
