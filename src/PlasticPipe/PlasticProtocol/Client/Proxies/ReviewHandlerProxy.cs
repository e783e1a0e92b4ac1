/*
 * Turns each IReviewHandler call into one request and reply with a PlasticServer. A method copies
 * its arguments, always including a RepId, into a new request message and creates an empty
 * response of the matching type. It passes both with a PlasticMethods identifier to the shared
 * IInvokeMethod, then returns one response field. The server and invoker fixed in the constructor
 * are the only state.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IReviewHandler: each method sends the request that ReviewHandlerStub reads
    /// and returns the field of its reply.
    /// </summary>
    public class ReviewHandlerProxy : IReviewHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Stores the server and invoker that every review call sends through.
        /// </summary>
        public ReviewHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Returns the ReviewInfo from the reply rather than the one passed in.
        /// </summary>
        ReviewInfo IReviewHandler.CreateReview(RepId repId, ReviewInfo rwInfo)
        {
            CreateReviewMessage msg = new CreateReviewMessage();
            msg.RepId = repId;
            msg.ReviewInfo = rwInfo;
            ReviewInfoResponseMessage res = new ReviewInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateReview, msg, res);
            return res.ReviewInfo;
        }

        /// <summary>
        /// The review is named by its numeric id; nothing comes back.
        /// </summary>
        void IReviewHandler.DeleteReview(RepId repId, long reviewId)
        {
            DeleteReviewMessage msg = new DeleteReviewMessage();
            msg.RepId = repId;
            msg.ReviewId = reviewId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteReview, msg, res);
        }

        /// <summary>
        /// Sends the edited review and returns the reply's ReviewInfo.
        /// </summary>
        ReviewInfo IReviewHandler.EditReview(RepId repId, ReviewInfo editedReview)
        {
            EditReviewMessage msg = new EditReviewMessage();
            msg.RepId = repId;
            msg.EditedReview = editedReview;
            ReviewInfoResponseMessage res = new ReviewInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.EditReview, msg, res);
            return res.ReviewInfo;
        }

        /// <summary>
        /// Returns the comment as carried back in the reply.
        /// </summary>
        ReviewCommentInfo IReviewHandler.CreateComment(RepId repId, ReviewCommentInfo commentInfo)
        {
            CreateCommentMessage msg = new CreateCommentMessage();
            msg.RepId = repId;
            msg.CommentInfo = commentInfo;
            ReviewCommentInfoResponseMessage res = new ReviewCommentInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateComment, msg, res);
            return res.CommentInfo;
        }

        /// <summary>
        /// Deletes by numeric comment id; the reply is void.
        /// </summary>
        void IReviewHandler.DeleteComment(RepId repId, long commentId)
        {
            DeleteCommentMessage msg = new DeleteCommentMessage();
            msg.RepId = repId;
            msg.CommentId = commentId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteComment, msg, res);
        }

        /// <summary>
        /// Same reply type as CreateComment, read from the same CommentInfo field.
        /// </summary>
        ReviewCommentInfo IReviewHandler.EditComment(RepId repId, ReviewCommentInfo editedComment)
        {
            EditCommentMessage msg = new EditCommentMessage();
            msg.RepId = repId;
            msg.EditedComment = editedComment;
            ReviewCommentInfoResponseMessage res = new ReviewCommentInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.EditComment, msg, res);
            return res.CommentInfo;
        }

        /// <summary>
        /// Maps a numeric object id to the ObjectInRepInfo in the reply.
        /// </summary>
        ObjectInRepInfo IReviewHandler.GetObjectFromId(RepId repId, long objId)
        {
            GetObjectFromIdMessage msg = new GetObjectFromIdMessage();
            msg.RepId = repId;
            msg.ObjId = objId;
            ObjectInRepInfoResponseMessage res = new ObjectInRepInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectFromId, msg, res);
            return res.ObjInfo;
        }

        /// <summary>
        /// All seven arguments go into one request; the long result is the Response field of an
        /// Int64ResponseMessage.
        /// </summary>
        long IReviewHandler.CreateCodeReviewComment(RepId repId, long reviewId, string comment, CodeReviewCommentType type, long revisionId, string locationSpec, long changesetId)
        {
            CreateCodeReviewCommentMessage msg = new CreateCodeReviewCommentMessage();
            msg.RepId = repId;
            msg.ReviewId = reviewId;
            msg.Comment = comment;
            msg.Type = type;
            msg.RevisionId = revisionId;
            msg.LocationSpec = locationSpec;
            msg.ChangesetId = changesetId;
            Int64ResponseMessage res = new Int64ResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateCodeReviewComment, msg, res);
            return res.Response;
        }

        /// <summary>
        /// A reply is tied to its parent by parentCommentId; it sends no revision, location or
        /// changeset.
        /// </summary>
        long IReviewHandler.CreateCodeReviewCommentReply(RepId repId, long parentCommentId, string comment, CodeReviewCommentType type)
        {
            CreateCodeReviewCommentReplyMessage msg = new CreateCodeReviewCommentReplyMessage();
            msg.RepId = repId;
            msg.ParentCommentId = parentCommentId;
            msg.Comment = comment;
            msg.Type = type;
            Int64ResponseMessage res = new Int64ResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateCodeReviewCommentReply, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Records the comment and changeset ids together; nothing is returned.
        /// </summary>
        void IReviewHandler.SetCodeReviewCommentAppliedInChangeset(RepId repId, long codeReviewCommentId, long changesetId)
        {
            SetCodeReviewCommentAppliedInChangesetMessage msg = new SetCodeReviewCommentAppliedInChangesetMessage();
            msg.RepId = repId;
            msg.CodeReviewCommentId = codeReviewCommentId;
            msg.ChangesetId = changesetId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.SetCodeReviewCommentAppliedInChangeset, msg, res);
        }

        /// <summary>
        /// Returns the invoker used for every request.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
