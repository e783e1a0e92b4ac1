/*
 * Serves link operations for remote callers. The caller passes a method code and a binary reader,
 * and the stub reads the matching request message, calls the ILinkHandler given at construction
 * and wraps the handler's return value in a response message. Every operation keeps the same
 * order: read the whole request, call finished.Notify(), then run the handler, so the reader is
 * never used after the notification. Handles answers from a method-code range fixed in the
 * constructor, while ProcessMessage sends each code to one private method.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class LinkHandlerStub : IStub
    {
        /// <summary>
        /// The handler is stored as given and never replaced. The range runs from CreateLink to
        /// ExistsIntervalTo, the first and last codes that the switch in ProcessMessage handles.
        /// </summary>
        internal LinkHandlerStub(ILinkHandler handler)
        {
            mLinkHandler = handler;

            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateLink;
            mMethodRange.End = PlasticMethods.ExistsIntervalTo;
        }

        /// <summary>
        /// This compares enum values against the two range ends rather than checking the switch
        /// cases, so any code whose numeric value lies between CreateLink and ExistsIntervalTo
        /// reports true.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Expects the reader to be positioned at the request body. Returns the reply to send back.
        /// Nothing here catches exceptions from the handler, so they reach the caller of this
        /// method.
        /// </summary>
        public INetworkMessage ProcessMessage(PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CreateLink:
                    return CreateLink(reader, finished);
                case PlasticMethods.DeleteLink:
                    return DeleteLink(reader, finished);
                case PlasticMethods.RenameLink:
                    return RenameLink(reader, finished);
                case PlasticMethods.LinkObjects:
                    return LinkObjects(reader, finished);
                case PlasticMethods.LinkObjectsWithUtcTimeTicks:
                    return LinkObjectsWithUtcTimeTicks(reader, finished);
                case PlasticMethods.UnlinkObjects:
                    return UnlinkObjects(reader, finished);
                case PlasticMethods.GetLinkInfo:
                    return GetLinkInfo(reader, finished);
                case PlasticMethods.GetLinkInfoByName:
                    return GetLinkInfoByName(reader, finished);
                case PlasticMethods.LinkExists:
                    return LinkExists(reader, finished);
                case PlasticMethods.GetLinkList:
                    return GetLinkList(reader, finished);
                case PlasticMethods.ExistsIntervalTo:
                    return ExistsIntervalTo(reader, finished);
            }

            // Reached for any code outside the eleven cases, including a code that Handles accepts
            // because its value sorts between the range ends.
            return null;
        }

        /// <summary>
        /// Replies with the LinkInfo returned by the handler, not with the one that came in the
        /// request.
        /// </summary>
        INetworkMessage CreateLink(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateLinkMessage message = new CreateLinkMessage();
            message.Deserialize(reader);

            // Signals that the request has been fully read. It runs before the handler call, so it
            // still happens if the handler throws.
            finished.Notify();

            LinkInfo result = mLinkHandler.CreateLink(
                message.RepId, message.LinkInfo);

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();
            response.LinkInfo = result;
            return response;
        }

        INetworkMessage DeleteLink(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteLinkMessage message = new DeleteLinkMessage();
            message.Deserialize(reader);

            finished.Notify();

            mLinkHandler.DeleteLink(
                message.RepId, message.LinkId);

            // Operations with no result still return a VoidMessage, so the caller always gets a
            // reply object.
            return new VoidMessage();
        }

        INetworkMessage RenameLink(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameLinkMessage message = new RenameLinkMessage();
            message.Deserialize(reader);

            finished.Notify();

            mLinkHandler.RenameLink(
                message.RepId, message.LinkId, message.NewName);

            return new VoidMessage();
        }

        /// <summary>
        /// The handler's long result is returned to the caller in an Int64ResponseMessage.
        /// </summary>
        INetworkMessage LinkObjects(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            LinkObjectsMessage message = new LinkObjectsMessage();
            message.Deserialize(reader);

            finished.Notify();

            long result = mLinkHandler.LinkObjects(
                message.RepId, message.LinkName, message.SrcObjId, message.DstObjId);

            Int64ResponseMessage response = new Int64ResponseMessage();
            response.Response = result;
            return response;
        }

        /// <summary>
        /// Differs from LinkObjects only by the UTC tick count read from the request and passed to
        /// the five-argument handler overload. Both codes reply with the same Int64ResponseMessage
        /// type.
        /// </summary>
        INetworkMessage LinkObjectsWithUtcTimeTicks(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            LinkObjectsWithUtcTimeTicksMessage message = new LinkObjectsWithUtcTimeTicksMessage();
            message.Deserialize(reader);

            finished.Notify();

            long result = mLinkHandler.LinkObjects(
                message.RepId, message.LinkName, message.SrcObjId, message.DstObjId, message.UtcTimeTicks);

            Int64ResponseMessage response = new Int64ResponseMessage();
            response.Response = result;
            return response;
        }

        INetworkMessage UnlinkObjects(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnlinkObjectsMessage message = new UnlinkObjectsMessage();
            message.Deserialize(reader);

            finished.Notify();

            mLinkHandler.UnlinkObjects(
                message.RepId, message.LinkName, message.SrcObjId, message.DstObjId);

            return new VoidMessage();
        }

        /// <summary>
        /// Looks the link up by id. GetLinkInfoByName does the same by name, and both reply with a
        /// LinkInfoResponseMessage.
        /// </summary>
        INetworkMessage GetLinkInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkInfoMessage message = new GetLinkInfoMessage();
            message.Deserialize(reader);

            finished.Notify();

            LinkInfo result = mLinkHandler.GetLinkInfo(
                message.RepId, message.LinkId);

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();
            response.LinkInfo = result;
            return response;
        }

        INetworkMessage GetLinkInfoByName(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkInfoByNameMessage message = new GetLinkInfoByNameMessage();
            message.Deserialize(reader);

            finished.Notify();

            LinkInfo result = mLinkHandler.GetLinkInfoByName(
                message.RepId, message.LinkName);

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();
            response.LinkInfo = result;
            return response;
        }

        /// <summary>
        /// Asks whether the named link joins exactly this source object to this destination object,
        /// and returns the answer as a BoolResponseMessage.
        /// </summary>
        INetworkMessage LinkExists(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            LinkExistsMessage message = new LinkExistsMessage();
            message.Deserialize(reader);

            finished.Notify();

            bool result = mLinkHandler.LinkExists(
                message.RepId, message.LinkName, 
                message.SrcObjId, message.DstObjId);

            BoolResponseMessage response = new BoolResponseMessage();
            response.Response = result;
            return response;
        }

        INetworkMessage GetLinkList(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkListMessage message = new GetLinkListMessage();
            message.Deserialize(reader);

            finished.Notify();

            // The array from the handler is placed in the response as it is; this method does not
            // filter or copy it.
            LinkInfo[] result = mLinkHandler.GetLinkList(
                message.RepId);

            LinkInfoArrayResponseMessage response = new LinkInfoArrayResponseMessage();
            response.LinkInfoArray = result;
            return response;
        }

        /// <summary>
        /// The three object ids InitObj, FinalObj and DstObj are passed to the handler in the order
        /// they were read, with the link name and repository id.
        /// </summary>
        INetworkMessage ExistsIntervalTo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExistsIntervalToMessage message = new ExistsIntervalToMessage();
            message.Deserialize(reader);

            finished.Notify();

            bool result = mLinkHandler.ExistsIntervalTo(
                message.RepId, message.LinkName, 
                message.InitObj, message.FinalObj, 
                message.DstObj);

            BoolResponseMessage response = new BoolResponseMessage();
            response.Response = result;
            return response;
        }

        /// <summary>
        /// Both fields are set only in the constructor.
        /// </summary>
        private MethodRange mMethodRange;
        private ILinkHandler mLinkHandler;
    }
}
