/*
 * Serves the repository administration calls of the Plastic binary protocol on the server side by
 * turning each incoming request into a call on an IRepositoryHandler. A caller asks Handles
 * whether a PlasticMethods value falls in the stub's method range. It then passes the method, a
 * reader holding the request body and a read-finished callback to ProcessMessage. ProcessMessage
 * dispatches to one private method per call. Each of these deserializes its request message, calls
 * finished.Notify, invokes the handler and wraps the result in a response message for the caller
 * to return. The only shared state is the handler and the method range, both assigned in the
 * constructor.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;
using System.Collections;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Holds no per-request state: every request builds its own message objects, so nothing carries
    /// over from one call to the next.
    /// </summary>
    public class RepositoryHandlerStub : IStub
    {
        /// <summary>
        /// The handler is stored without a null check, so a null handler surfaces only as a
        /// NullReferenceException on the first processed request, after that request has been read
        /// and Notify called.
        /// </summary>
        public RepositoryHandlerStub(IRepositoryHandler handler)
        {
            mRepHandler = handler;

            // Handles depends entirely on these two bounds, so a new repository method outside
            // them is reported as not handled even if it has a case in ProcessMessage.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CheckRepositoryExists;
            mMethodRange.End = PlasticMethods.CheckConnectionToRepository;
        }

        /// <summary>
        /// Answers from the range alone and does not consult the switch in ProcessMessage, so a
        /// method inside the range that has no case there is claimed here but gets a null response.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Nothing has been read from the request yet, so the method chosen here decides which
            // message type consumes the reader.
            switch (method)
            {
                case PlasticMethods.CreateRepository:
                    return CreateRepository(reader, finished);
                case PlasticMethods.AddRepository:
                    return AddRepository(reader, finished);
                case PlasticMethods.DeleteRepository:
                    return DeleteRepository(reader, finished);
                case PlasticMethods.RenameRepository:
                    return RenameRepository(reader, finished);
                case PlasticMethods.CheckRepositoryExists:
                    return CheckRepositoryExists(reader, finished);
                case PlasticMethods.GetRepositoryList:
                    return GetRepositoryList(reader, finished);
                case PlasticMethods.GetRepositoryInfoByRepId:
                    return GetRepositoryInfoByRepId(reader, finished);
                case PlasticMethods.GetRepositoryInfoByName:
                    return GetRepositoryInfoByName(reader, finished);
                case PlasticMethods.RepCommitTransaction:
                    return RepCommitTransaction(reader, finished);
                case PlasticMethods.RepRollbackTransaction:
                    return RepRollbackTransaction(reader, finished);
                case PlasticMethods.GetRepositoryServerInfo:
                    return GetRepositoryServerInfo(reader, finished);
                case PlasticMethods.CheckRepositoryServerDB:
                    return CheckRepositoryServerDB(reader, finished);
                case PlasticMethods.CheckRepositoryDB:
                    return CheckRepositoryDB(reader, finished);
                case PlasticMethods.CheckConnection:
                    return CheckConnection(reader, finished);
                case PlasticMethods.GetWorkingMode:
                    return GetWorkingMode(reader, finished);
                case PlasticMethods.CheckConnectionToRepository:
                    return CheckConnectionToRepository(reader, finished);
            }

            // Reached only for a method with no case above; on this path nothing is read from the
            // reader and Notify is never called.
            return null;
        }

        /// <summary>
        /// Every handler below keeps the same order: read the request, signal that reading is done,
        /// call the handler, build the reply. Deserialize must stay above Notify, because the
        /// reader is not touched after it.
        /// </summary>
        INetworkMessage CheckRepositoryExists(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckRepositoryExistsMessage message = new CheckRepositoryExistsMessage();
            message.Deserialize(reader);
            // Notify runs before the handler, so if the handler throws, the request has already
            // been reported as read, no response is built and the exception leaves ProcessMessage.
            finished.Notify();

            bool bResult = mRepHandler.CheckRepositoryExists(message.RepName);

            BoolResponseMessage outMessage = new BoolResponseMessage();
            outMessage.Response = bResult;

            return outMessage;
        }

        INetworkMessage CreateRepository(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateRepositoryMessage message = new CreateRepositoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Whatever RepositoryInfo the handler returns, including null, is placed in the
            // response as is.
            RepositoryInfo resultRepInfo = mRepHandler.CreateRepository(message.RepName);

            RepositoryInfoResponseMessage outMessage = new RepositoryInfoResponseMessage();
            outMessage.RepInfo = resultRepInfo;

            return outMessage;
        }

        INetworkMessage AddRepository(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddRepositoryMessage message = new AddRepositoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The reply is an empty VoidMessage, so success shows only as a reply arriving; any
            // exception from the handler propagates out of ProcessMessage, since nothing here
            // catches it.
            mRepHandler.AddRepository(message.RepositoryDb, message.RepName);

            VoidMessage outMessage = new VoidMessage();
            return outMessage;
        }

        INetworkMessage DeleteRepository(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteRepositoryMessage message = new DeleteRepositoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Delete and rename address the repository by id, while create and the existence check
            // use its name.
            mRepHandler.DeleteRepository(message.RepId);

            VoidMessage outMessage = new VoidMessage();
            return outMessage;
        }

        INetworkMessage RenameRepository(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameRepositoryMessage message = new RenameRepositoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            mRepHandler.RenameRepository(message.RepId, message.NewName);

            VoidMessage outMessage = new VoidMessage();
            return outMessage;
        }

        INetworkMessage GetRepositoryList(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Calls without arguments still deserialize a VoidMessage, so the request body goes
            // through the same read-then-Notify path as calls that carry data.
            VoidMessage message = new VoidMessage();
            message.Deserialize(reader);
            finished.Notify();

            RepositoryInfo[] repInfoArray = mRepHandler.GetRepositoryList();

            RepositoryListInfoResponseMessage outMessage = new RepositoryListInfoResponseMessage();
            outMessage.RepInfoArray = repInfoArray;

            return outMessage;
        }

        INetworkMessage GetRepositoryInfoByRepId(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByRepIdMessage message = new GetRepositoryInfoByRepIdMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The by-id and by-name lookups share RepositoryInfoResponseMessage as their reply;
            // they differ only in the key read from the request and the handler overload it
            // selects.
            RepositoryInfo resultRepInfo = mRepHandler.GetRepositoryInfo(message.RepId);

            RepositoryInfoResponseMessage outMessage = new RepositoryInfoResponseMessage();
            outMessage.RepInfo = resultRepInfo;

            return outMessage;
        }

        INetworkMessage GetRepositoryInfoByName(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRepositoryInfoByNameMessage message = new GetRepositoryInfoByNameMessage();
            message.Deserialize(reader);
            finished.Notify();

            RepositoryInfo resultRepInfo = mRepHandler.GetRepositoryInfo(message.RepName);

            RepositoryInfoResponseMessage outMessage = new RepositoryInfoResponseMessage();
            outMessage.RepInfo = resultRepInfo;

            return outMessage;
        }

        INetworkMessage RepCommitTransaction(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepCommitTransactionMessage message = new RepCommitTransactionMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The transaction id comes from the client; this stub keeps no record of open
            // transactions and only forwards commit and rollback to the handler.
            mRepHandler.RepCommitTransaction(message.TrId);

            VoidMessage outMessage = new VoidMessage();
            return outMessage;
        }

        INetworkMessage RepRollbackTransaction(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RepRollbackTransactionMessage message = new RepRollbackTransactionMessage();
            message.Deserialize(reader);
            finished.Notify();

            mRepHandler.RepRollbackTransaction(message.TrId);

            VoidMessage outMessage = new VoidMessage();
            return outMessage;
        }

        INetworkMessage GetRepositoryServerInfo(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage message = new VoidMessage();
            message.Deserialize(reader);
            finished.Notify();

            RepositoryServerInfo info = mRepHandler.GetRepositoryServerInfo();

            RepositoryServerInfoResponseMessage outMessage = new RepositoryServerInfoResponseMessage();
            outMessage.RepServerInfo = info;

            return outMessage;
        }

        INetworkMessage CheckRepositoryServerDB(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage message = new VoidMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The error list is an untyped IList and is forwarded without inspection, whether it
            // is empty or null.
            IList list = mRepHandler.CheckRepositoryServerDB();

            DbErrorListResponseMessage outMessage = new DbErrorListResponseMessage();
            outMessage.ErrorList = list;

            return outMessage;
        }

        INetworkMessage CheckRepositoryDB(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckRepositoryDbMessage message = new CheckRepositoryDbMessage();
            message.Deserialize(reader);
            finished.Notify();

            // Same reply as the server-wide check, but the check is limited to the repository id
            // taken from the request.
            IList list = mRepHandler.CheckRepositoryDB(message.RepId);

            DbErrorListResponseMessage outMessage = new DbErrorListResponseMessage();
            outMessage.ErrorList = list;

            return outMessage;
        }

        INetworkMessage GetWorkingMode(
             PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage message = new VoidMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The working mode value is copied into the response without any conversion.
            var workingMode = mRepHandler.GetWorkingMode();

            var seidWorkingModeResponseMessage = new SEIDWorkingModeResponseMessage();
            seidWorkingModeResponseMessage.SEIDWorkingMode = workingMode;

            return seidWorkingModeResponseMessage;
        }

        INetworkMessage CheckConnection(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            VoidMessage message = new VoidMessage();
            message.Deserialize(reader);
            finished.Notify();

            // This uses the parameterless CheckConnection overload; CheckConnectionToRepository
            // below calls the overload that takes the repository name.
            bool bResult = mRepHandler.CheckConnection();

            BoolResponseMessage outMessage = new BoolResponseMessage();
            outMessage.Response = bResult;

            return outMessage;
        }

        INetworkMessage CheckConnectionToRepository(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckConnectionToRepositoryMessage message = new CheckConnectionToRepositoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            bool bResult = mRepHandler.CheckConnection(message.RepName);

            BoolResponseMessage outMessage = new BoolResponseMessage();
            outMessage.Response = bResult;

            return outMessage;
        }

        /// <summary>
        /// Receives every forwarded call; the stub itself only moves data between messages and this
        /// handler.
        /// </summary>
        IRepositoryHandler mRepHandler;

        /// <summary>
        /// Assigned once in the constructor and read only by Handles.
        /// </summary>
        MethodRange mMethodRange;
    }
}
