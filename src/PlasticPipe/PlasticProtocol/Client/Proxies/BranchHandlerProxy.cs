/*
 * Implements IBranchHandler over the Plastic protocol. Every method but GetBranchHistory fills a
 * request message with its arguments and creates an empty response message of the matching type.
 * It then calls mInvokeMethod.Invoke with mServer and a PlasticMethods id, and returns the field
 * of the response, if any. The constructor sets the server and invoker once, all calls share them,
 * and IPlasticProtocolProxy hands the invoker out. The interface members are implemented
 * explicitly, so they are reached only through an IBranchHandler reference.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of IBranchHandler: each method sends the request that BranchHandlerStub reads
    /// and returns the field of its reply.
    /// </summary>
    public class BranchHandlerProxy : IBranchHandler, IPlasticProtocolProxy
    {
        public BranchHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        BranchInfo IBranchHandler.CreateBranch(BranchInfo info)
        {
            CreateBranchMessage msg = new CreateBranchMessage();
            msg.BranchInfo = info;
            BranchInfoResponseMessage res = new BranchInfoResponseMessage();
            // The reply is read from res right after Invoke returns, so Invoke must have filled it
            // by then.
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateBranch, msg, res);
            return res.BranchInfo;
        }

        /// <summary>
        /// This overload adds the UTC time in ticks and goes to CreateBranchWithUtcTicks, a
        /// different method id from the plain CreateBranch.
        /// </summary>
        BranchInfo IBranchHandler.CreateBranch(BranchInfo info, ulong utcTimeTicks)
        {
            CreateBranchWithUtcTimeTicksMessage msg = new CreateBranchWithUtcTimeTicksMessage();
            msg.BranchInfo = info;
            msg.UtcTimeTicks = utcTimeTicks;
            BranchInfoResponseMessage res = new BranchInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateBranchWithUtcTicks, msg, res);
            return res.BranchInfo;
        }

        bool IBranchHandler.CheckBranchExists(BranchInfo info)
        {
            CheckBranchExistsMessage msg = new CheckBranchExistsMessage();
            msg.BranchInfo = info;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckBranchExists, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Void operations still pass a VoidMessage as the response, so every call hands Invoke
        /// both a request and a response.
        /// </summary>
        void IBranchHandler.DeleteBranch(RepId repId, long branchId)
        {
            DeleteBranchMessage msg = new DeleteBranchMessage();
            msg.RepId = repId;
            msg.BranchId = branchId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteBranch, msg, res);
        }

        void IBranchHandler.RenameBranch(RepId repId, long branchId, string newName)
        {
            RenameBranchMessage msg = new RenameBranchMessage();
            msg.RepId = repId;
            msg.BranchId = branchId;
            msg.NewName = newName;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameBranch, msg, res);
        }

        /// <summary>
        /// The two GetBranchInfo overloads differ only in the key they send, a Guid or a branch id,
        /// and in their method id.
        /// </summary>
        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, Guid brGuid)
        {
            GetBranchInfoByGuidMessage msg = new GetBranchInfoByGuidMessage();
            msg.RepId = repId;
            msg.GUID = brGuid;
            BranchInfoResponseMessage res = new BranchInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchInfoByGuid, msg, res);
            return res.BranchInfo;
        }

        BranchInfo IBranchHandler.GetBranchInfo(RepId repId, long branchId)
        {
            GetBranchInfoByIdMessage msg = new GetBranchInfoByIdMessage();
            msg.RepId = repId;
            msg.BranchId = branchId;
            BranchInfoResponseMessage res = new BranchInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchInfoById, msg, res);
            return res.BranchInfo;
        }

        /// <summary>
        /// The list of ids goes into the message as given, and the list returned is the one in the
        /// reply.
        /// </summary>
        List<BranchInfo> IBranchHandler.GetBranchInfos(RepId repId, List<long> branchIds)
        {
            GetBranchInfosMessage msg = new GetBranchInfosMessage();
            msg.RepId = repId;
            msg.BranchIds = branchIds;
            BranchInfoListResponseMessage res = new BranchInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchInfos, msg, res);
            return res.BranchInfoList;
        }

        BranchInfo IBranchHandler.GetBranchInfoByName(RepId repId, string brName)
        {
            GetBranchInfoByNameMessage msg = new GetBranchInfoByNameMessage();
            msg.RepId = repId;
            msg.BranchName = brName;
            BranchInfoResponseMessage res = new BranchInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchInfoByName, msg, res);
            return res.BranchInfo;
        }

        /// <summary>
        /// All branches of the repository come back as one array in the reply.
        /// </summary>
        BranchInfo[] IBranchHandler.GetBranchList(RepId repId)
        {
            GetBranchListMessage msg = new GetBranchListMessage();
            msg.RepId = repId;
            BranchInfoArrayResponseMessage res = new BranchInfoArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchList, msg, res);
            return res.BranchInfoArray;
        }

        /// <summary>
        /// The protocol has no method for the branch history, so it is not offered remotely.
        /// </summary>
        MergeLink[] IBranchHandler.GetBranchHistory(RepId repId, long branchId)
        {
            throw new NotSupportedException();
        }

        BranchInfo IBranchHandler.GetMainBranch(RepId repId)
        {
            GetMainBranchMessage msg = new GetMainBranchMessage();
            msg.RepId = repId;
            BranchInfoResponseMessage res = new BranchInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetMainBranch, msg, res);
            return res.BranchInfo;
        }

        /// <summary>
        /// Sends the repository, branch and changeset ids; nothing is returned.
        /// </summary>
        void IBranchHandler.UpdateBranchHead(RepId repId, long branchId, long changesetId)
        {
            UpdateBranchHeadMessage msg = new UpdateBranchHeadMessage();
            msg.RepId = repId;
            msg.BranchId = branchId;
            msg.ChangesetId = changesetId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.UpdateBranchHead, msg, res);
        }

        /// <summary>
        /// The bool answer comes back in a BoolResponseMessage, as it does for CheckBranchExists.
        /// </summary>
        bool IBranchHandler.IsBranchEmpty(RepId repId, long branchId)
        {
            IsBranchEmptyMessage msg = new IsBranchEmptyMessage();
            msg.RepId = repId;
            msg.BranchId = branchId;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.IsBranchEmpty, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Lets other code reach the invoker this proxy sends through.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Assigned only in the constructor and read by every call.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
