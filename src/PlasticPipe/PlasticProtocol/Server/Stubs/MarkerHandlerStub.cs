/*
 * Serves marker operations for remote callers: existence checks, creation, deletion, renaming,
 * pointing a marker at a changeset and lookups. ProcessMessage sends each code from
 * CheckMarkerExists through GetMarkerList to one private method. Each method reads its request
 * message, calls finished.Notify() before touching the IMarkerHandler, calls the handler once,
 * then returns the result in a typed response or returns a VoidMessage. Handles only checks the
 * two range ends set in the constructor.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class MarkerHandlerStub : IStub
    {
        /// <summary>
        /// The range ends must stay in line with the first and last cases of the switch below;
        /// Handles uses only these two values.
        /// </summary>
        internal MarkerHandlerStub(IMarkerHandler handler)
        {
            mMarkerHandler = handler;

            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CheckMarkerExists;
            mMethodRange.End = PlasticMethods.GetMarkerList;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Handler exceptions are not caught here, so they reach the caller after finished.Notify()
        /// has already run.
        /// </summary>
        public INetworkMessage ProcessMessage(PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.CheckMarkerExists:
                    return CheckMarkerExists(reader, finished);
                case PlasticMethods.CreateMarker:
                    return CreateMarker(reader, finished);
                case PlasticMethods.CreateMarkerWithUtcTimeTicks:
                    return CreateMarkerWithUtcTimeTicks(reader, finished);
                case PlasticMethods.DeleteMarker:
                    return DeleteMarker(reader, finished);
                case PlasticMethods.RenameMarker:
                    return RenameMarker(reader, finished);
                case PlasticMethods.MarkChangeset:
                    return MarkChangeset(reader, finished);
                case PlasticMethods.GetMarkerInfo:
                    return GetMarkerInfo(reader, finished);
                case PlasticMethods.GetMarkerInfoByName:
                    return GetMarkerInfoByName(reader, finished);
                case PlasticMethods.GetMarkerList:
                    return GetMarkerList(reader, finished);
            }

            // Returned for codes outside the nine cases, including codes that Handles accepted
            // because they lie within the range.
            return null;
        }

        /// <summary>
        /// The whole MarkerInfo from the request is passed to the handler, not just a name or id.
        /// The answer comes back as a BoolResponseMessage.
        /// </summary>
        INetworkMessage CheckMarkerExists(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckMarkerExistsMessage message = new CheckMarkerExistsMessage();
            message.Deserialize(reader);

            finished.Notify();

            bool result = mMarkerHandler.CheckMarkerExists(message.RepId, message.MarkerInfo);

            BoolResponseMessage response = new BoolResponseMessage();
            response.Response = result;
            return response;
        }

        INetworkMessage CreateMarker(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateMarkerMessage message = new CreateMarkerMessage();
            message.Deserialize(reader);

            finished.Notify();

            // Replies with the MarkerInfo the handler returns, so any values the handler sets
            // during creation reach the caller.
            MarkerInfo result = mMarkerHandler.CreateMarker(message.RepId, message.MarkerInfo);

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = result;
            return response;
        }

        /// <summary>
        /// Same as CreateMarker, except that the request's UTC tick count goes to the
        /// three-argument handler overload.
        /// </summary>
        INetworkMessage CreateMarkerWithUtcTimeTicks(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateMarkerWithUtcTimeTicksMessage message = new CreateMarkerWithUtcTimeTicksMessage();
            message.Deserialize(reader);

            finished.Notify();

            MarkerInfo result = mMarkerHandler.CreateMarker(message.RepId, message.MarkerInfo, message.UtcTimeTicks);

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = result;
            return response;
        }

        INetworkMessage DeleteMarker(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteMarkerMessage message = new DeleteMarkerMessage();
            message.Deserialize(reader);

            finished.Notify();

            mMarkerHandler.DeleteMarker(message.RepId, message.MarkerId);

            return new VoidMessage();
        }

        INetworkMessage RenameMarker(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameMarkerMessage message = new RenameMarkerMessage();
            message.Deserialize(reader);

            finished.Notify();

            mMarkerHandler.RenameMarker(message.RepId, message.MarkerId, message.NewName);

            return new VoidMessage();
        }
        
        /// <summary>
        /// The marker is chosen by id and the changeset by CsetId. No result is returned apart from
        /// the empty reply.
        /// </summary>
        INetworkMessage MarkChangeset(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            MarkChangesetMessage message = new MarkChangesetMessage();
            message.Deserialize(reader);

            finished.Notify();

            mMarkerHandler.MarkChangeset(message.RepId, message.MarkerId, message.CsetId);

            return new VoidMessage();
        }

        INetworkMessage GetMarkerInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerInfoMessage message = new GetMarkerInfoMessage();
            message.Deserialize(reader);

            finished.Notify();

            // GetMarkerInfo looks the marker up by id and GetMarkerInfoByName by name. Both reply
            // with a MarkerInfoResponseMessage.
            MarkerInfo result = mMarkerHandler.GetMarkerInfo(message.RepId, message.MarkerId);

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = result;
            return response;
        }

        INetworkMessage GetMarkerInfoByName(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerInfoByNameMessage message = new GetMarkerInfoByNameMessage();
            message.Deserialize(reader);

            finished.Notify();

            MarkerInfo result = mMarkerHandler.GetMarkerInfoByName(message.RepId, message.MarkerName);

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = result;
            return response;
        }

        INetworkMessage GetMarkerList(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerListMessage message = new GetMarkerListMessage();
            message.Deserialize(reader);

            finished.Notify();

            // The array is placed directly in MarkerInfoListResponseMessage; this method does not
            // filter or copy it.
            MarkerInfo[] result = mMarkerHandler.GetMarkerList(
                message.RepId);

            MarkerInfoListResponseMessage response = new MarkerInfoListResponseMessage();
            response.MarkerInfoList = result;
            return response;
        }

        private MethodRange mMethodRange;
        private IMarkerHandler mMarkerHandler;
    }
}
