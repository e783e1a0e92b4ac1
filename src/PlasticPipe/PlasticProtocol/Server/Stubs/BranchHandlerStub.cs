/*
 * Serves the branch operations on the server side of the protocol. ProcessMessage picks a private
 * method by its PlasticMethods code. That method reads its request message from the
 * PlasticBinaryReader, tells the IStubReadFinished callback that reading is done, passes the
 * decoded fields to the injected IBranchHandler and wraps the result in a response message. Every
 * operation follows the same order of deserialize, Notify, handler call and build response, so the
 * handler runs only after the whole request has been read from the stream. Handles answers from a
 * method-code range that is set once in the constructor.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Adapts IBranchHandler to the message-based stub interface; its fields are set only in the
    /// constructor, so each request is handled from the reader alone.
    /// </summary>
    internal class BranchHandlerStub : IStub
    {
        /// <summary>
        /// The handler is stored as given with no null check, so a null handler would only show up
        /// as a NullReferenceException on the first request that is processed.
        /// </summary>
        internal BranchHandlerStub(IBranchHandler handler)
        {
            mBranchHandler = handler;

            // Handles relies on this range alone, so a new branch operation needs a PlasticMethods
            // code that Contains accepts for these bounds, as well as a case in ProcessMessage.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateBranch;
            mMethodRange.End = PlasticMethods.IsBranchEmpty;
        }

        /// <summary>
        /// The answer comes from the range only, not from the switch in ProcessMessage, so the two
        /// can disagree for a code that lies in the range but has no case.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// The reader must be positioned at the start of the request body for this method, because
        /// each branch of the switch deserializes its own message type from it.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Each case maps one method code to its own handler method. The request type and the
            // response type differ per case: for example, IsBranchEmpty reads an
            // IsBranchEmptyMessage and answers with a BoolResponseMessage.
            switch (method)
            {
                case PlasticMethods.CreateBranch:
                    return CreateBranch(reader, finished);
                case PlasticMethods.CreateBranchWithUtcTicks:
                    return CreateBranchWithUtcTicks(reader, finished);
                case PlasticMethods.CheckBranchExists:
                    return CheckBranchExists(reader, finished);
                case PlasticMethods.DeleteBranch:
                    return DeleteBranch(reader, finished);
                case PlasticMethods.RenameBranch:
                    return RenameBranch(reader, finished);
                case PlasticMethods.GetBranchInfoByGuid:
                    return GetBranchInfoByGuid(reader, finished);
                case PlasticMethods.GetBranchInfoById:
                    return GetBranchInfoById(reader, finished);
                case PlasticMethods.GetBranchInfos:
                    return GetBranchInfos(reader, finished);
                case PlasticMethods.GetBranchInfoByName:
                    return GetBranchInfoByName(reader, finished);
                case PlasticMethods.GetBranchList:
                    return GetBranchList(reader, finished);
                case PlasticMethods.GetMainBranch:
                    return GetMainBranch(reader, finished);
                case PlasticMethods.UpdateBranchHead:
                    return UpdateBranchHead(reader, finished);
                case PlasticMethods.IsBranchEmpty:
                    return IsBranchEmpty(reader, finished);
            }
            // A code with no case falls through to null, with nothing read from the reader and
            // Notify never called.
            return null;
        }

        /// <summary>
        /// Reads the branch to create and returns whatever BranchInfo the handler gives back, not
        /// the one that was received.
        /// </summary>
        INetworkMessage CreateBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateBranchMessage msg = new CreateBranchMessage();
            msg.Deserialize(reader);

            // Notify comes after Deserialize and before the handler call. Calling it earlier would
            // signal the end of the read while request bytes are still unread. Calling it later
            // would hold the signal until the branch work finishes. Every method below keeps the
            // same order.
            finished.Notify();

            BranchInfo branch = mBranchHandler.CreateBranch(msg.BranchInfo);

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();
            result.BranchInfo = branch;
            return result;
        }

        /// <summary>
        /// Same as CreateBranch, but the message also carries UtcTimeTicks, which is passed to the
        /// two-argument CreateBranch overload.
        /// </summary>
        INetworkMessage CreateBranchWithUtcTicks(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateBranchWithUtcTimeTicksMessage msg = new CreateBranchWithUtcTimeTicksMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BranchInfo branch = mBranchHandler.CreateBranch(msg.BranchInfo, msg.UtcTimeTicks);

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();
            result.BranchInfo = branch;
            return result;
        }

        /// <summary>
        /// Existence is checked from a whole BranchInfo rather than from a repository id and a
        /// branch id.
        /// </summary>
        INetworkMessage CheckBranchExists(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CheckBranchExistsMessage msg = new CheckBranchExistsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            bool exists = mBranchHandler.CheckBranchExists(msg.BranchInfo);

            BoolResponseMessage result = new BoolResponseMessage();
            result.Response = exists;
            return result;
        }

        INetworkMessage DeleteBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            DeleteBranchMessage msg = new DeleteBranchMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mBranchHandler.DeleteBranch(msg.RepId, msg.BranchId);

            // Delete, rename and UpdateBranchHead get nothing back from the handler, so they
            // answer with an empty VoidMessage. A failure can only surface as an exception
            // propagating out of ProcessMessage, because nothing here catches it.
            VoidMessage result = new VoidMessage();
            return result;
        }

        INetworkMessage RenameBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            RenameBranchMessage msg = new RenameBranchMessage();
            msg.Deserialize(reader);

            finished.Notify();

            mBranchHandler.RenameBranch(msg.RepId, msg.BranchId, msg.NewName);

            VoidMessage result = new VoidMessage();
            return result;
        }

        /// <summary>
        /// Looks a branch up by repository id and GUID. GetBranchInfoById below calls the same
        /// GetBranchInfo name with BranchId instead, so the overload is chosen by the type of the
        /// id field.
        /// </summary>
        INetworkMessage GetBranchInfoByGuid(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchInfoByGuidMessage msg = new GetBranchInfoByGuidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BranchInfo branch = mBranchHandler.GetBranchInfo(msg.RepId, msg.GUID);

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();
            result.BranchInfo = branch;
            return result;
        }

        INetworkMessage GetBranchInfoById(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchInfoByIdMessage msg = new GetBranchInfoByIdMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BranchInfo branch = mBranchHandler.GetBranchInfo(msg.RepId, msg.BranchId);

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();
            result.BranchInfo = branch;
            return result;
        }

        INetworkMessage GetBranchInfos(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchInfosMessage msg = new GetBranchInfosMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Fetches several branches of one repository in a single call from the ids in
            // BranchIds and returns them as a List.
            List<BranchInfo> branches = mBranchHandler.GetBranchInfos(msg.RepId, msg.BranchIds);

            BranchInfoListResponseMessage result = new BranchInfoListResponseMessage();
            result.BranchInfoList = branches;
            return result;
        }

        INetworkMessage GetBranchInfoByName(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchInfoByNameMessage msg = new GetBranchInfoByNameMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BranchInfo branch = mBranchHandler.GetBranchInfoByName(msg.RepId, msg.BranchName);

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();
            result.BranchInfo = branch;
            return result;
        }

        INetworkMessage GetBranchList(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchListMessage msg = new GetBranchListMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The handler returns an array here, so the response type is
            // BranchInfoArrayResponseMessage, a different type from the list response of
            // GetBranchInfos.
            BranchInfo[] branches = mBranchHandler.GetBranchList(msg.RepId);

            BranchInfoArrayResponseMessage result = new BranchInfoArrayResponseMessage();
            result.BranchInfoArray = branches;
            return result;
        }

        INetworkMessage GetMainBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetMainBranchMessage msg = new GetMainBranchMessage();
            msg.Deserialize(reader);

            finished.Notify();

            BranchInfo branch = mBranchHandler.GetMainBranch(msg.RepId);

            BranchInfoResponseMessage result = new BranchInfoResponseMessage();
            result.BranchInfo = branch;
            return result;
        }

        INetworkMessage UpdateBranchHead(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            UpdateBranchHeadMessage msg = new UpdateBranchHeadMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Moves the head of the branch to ChangesetId within the repository; the caller only
            // receives an empty VoidMessage.
            mBranchHandler.UpdateBranchHead(msg.RepId, msg.BranchId, msg.ChangesetId);

            VoidMessage result = new VoidMessage();
            return result;
        }

        INetworkMessage IsBranchEmpty(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            IsBranchEmptyMessage msg = new IsBranchEmptyMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The bool from the handler goes back unchanged in a BoolResponseMessage.
            bool branchEmpty = mBranchHandler.IsBranchEmpty(msg.RepId, msg.BranchId);

            BoolResponseMessage result = new BoolResponseMessage();
            result.Response = branchEmpty;
            return result;
        }

        /// <summary>
        /// Set once in the constructor and shared by every request that this stub processes.
        /// </summary>
        IBranchHandler mBranchHandler;
        MethodRange mMethodRange;
    }
}
