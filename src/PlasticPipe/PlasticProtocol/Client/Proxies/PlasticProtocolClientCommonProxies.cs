/*
 * Client-side proxies for the link, lock and marker handler interfaces, plus a factory that picks
 * one by name. Each interface method copies its arguments into a request message and creates an
 * empty response message of the expected type. It passes both, with a method identifier and the
 * stored server, to the shared IInvokeMethod, then reads its result back from the response object,
 * so it relies on Invoke to fill that object in place. A proxy keeps no state besides the server
 * and invoker given at construction. ProxyCreator maps a handler name to a new proxy built on the
 * caller's server and invoker, or returns null when no name matches.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// All ILinkHandler members are explicit interface implementations, so callers must hold the
    /// proxy as ILinkHandler to reach them.
    /// </summary>
    public class LinkHandlerProxy : ILinkHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Passed unchanged as the first argument of every Invoke call in this class.
        /// </summary>
        private PlasticServer mServer;
        /// <summary>
        /// The only route to the server for every method here, and GetInvokeMethod hands it out as
        /// well.
        /// </summary>
        private IInvokeMethod mInvokeMethod;

        /// <summary>
        /// Both references are stored without a null check, so a null invoker only fails on the
        /// first interface call.
        /// </summary>
        public LinkHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The result is the LinkInfo read from the response, not the info passed in, so callers
        /// should keep the returned object.
        /// </summary>
        LinkInfo ILinkHandler.CreateLink(RepId repId, LinkInfo info)
        {
            CreateLinkMessage msg = new CreateLinkMessage();
            msg.RepId = repId;
            msg.LinkInfo = info;
            LinkInfoResponseMessage res = new LinkInfoResponseMessage();
            // The method identifier must match the message pair: CreateLink is sent with a
            // CreateLinkMessage and answered into a LinkInfoResponseMessage.
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateLink, msg, res);
            return res.LinkInfo;
        }

        void ILinkHandler.DeleteLink(RepId repId, long linkId)
        {
            DeleteLinkMessage msg = new DeleteLinkMessage();
            msg.RepId = repId;
            msg.LinkId = linkId;
            // A VoidMessage is still created so Invoke has a response object to fill, though
            // nothing is read from it afterwards.
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteLink, msg, res);
        }

        /// <summary>
        /// Sends the link name and three object ids as given; the proxy checks no order between
        /// initObj and finalObj, and the boolean comes straight from the response.
        /// </summary>
        bool ILinkHandler.ExistsIntervalTo(RepId repId, string lnkName, long initObj, long finalObj, long dstObj)
        {
            ExistsIntervalToMessage msg = new ExistsIntervalToMessage();
            msg.RepId = repId;
            msg.LinkName = lnkName;
            msg.InitObj = initObj;
            msg.FinalObj = finalObj;
            msg.DstObj = dstObj;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ExistsIntervalTo, msg, res);
            return res.Response;
        }

        LinkInfo ILinkHandler.GetLinkInfo(RepId repId, long linkId)
        {
            GetLinkInfoMessage msg = new GetLinkInfoMessage();
            msg.RepId = repId;
            msg.LinkId = linkId;
            LinkInfoResponseMessage res = new LinkInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLinkInfo, msg, res);
            return res.LinkInfo;
        }

        /// <summary>
        /// Looks a link up by name, where GetLinkInfo looks it up by numeric id; both fill the same
        /// LinkInfoResponseMessage type.
        /// </summary>
        LinkInfo ILinkHandler.GetLinkInfoByName(RepId repId, string lnkName)
        {
            GetLinkInfoByNameMessage msg = new GetLinkInfoByNameMessage();
            msg.RepId = repId;
            msg.LinkName = lnkName;
            LinkInfoResponseMessage res = new LinkInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLinkInfoByName, msg, res);
            return res.LinkInfo;
        }

        /// <summary>
        /// The only input is the repository id, and the result is the array read from the response.
        /// </summary>
        LinkInfo[] ILinkHandler.GetLinkList(RepId repId)
        {
            GetLinkListMessage msg = new GetLinkListMessage();
            msg.RepId = repId;
            LinkInfoArrayResponseMessage res = new LinkInfoArrayResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLinkList, msg, res);
            return res.LinkInfoArray;
        }

        /// <summary>
        /// Unlike ExistsIntervalTo, this asks about one source and destination pair rather than a
        /// range of objects.
        /// </summary>
        bool ILinkHandler.LinkExists(RepId repId, string lnkName, long srcObjId, long dstObjId)
        {
            LinkExistsMessage msg = new LinkExistsMessage();
            msg.RepId = repId;
            msg.LinkName = lnkName;
            msg.SrcObjId = srcObjId;
            msg.DstObjId = dstObjId;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.LinkExists, msg, res);
            return res.Response;
        }

        /// <summary>
        /// The long returned is the value from the Int64ResponseMessage filled by the call.
        /// </summary>
        long ILinkHandler.LinkObjects(RepId repId, string linkName, long srcObjId, long dstObjId)
        {
            LinkObjectsMessage msg = new LinkObjectsMessage();
            msg.RepId = repId;
            msg.LinkName = linkName;
            msg.SrcObjId = srcObjId;
            msg.DstObjId = dstObjId;
            Int64ResponseMessage res = new Int64ResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.LinkObjects, msg, res);
            return res.Response;
        }

        /// <summary>
        /// This overload adds utcTimeTicks and switches both the message type and the method
        /// identifier. Calling the other overload drops the timestamp from the request.
        /// </summary>
        long ILinkHandler.LinkObjects(RepId repId, string linkName, long srcObjId, long dstObjId, ulong utcTimeTicks)
        {
            LinkObjectsWithUtcTimeTicksMessage msg = new LinkObjectsWithUtcTimeTicksMessage();
            msg.RepId = repId;
            msg.LinkName = linkName;
            msg.SrcObjId = srcObjId;
            msg.DstObjId = dstObjId;
            msg.UtcTimeTicks = utcTimeTicks;
            Int64ResponseMessage res = new Int64ResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.LinkObjectsWithUtcTimeTicks, msg, res);
            return res.Response;
        }

        /// <summary>
        /// Renaming addresses the link by id, while LinkObjects and UnlinkObjects address it by
        /// name.
        /// </summary>
        void ILinkHandler.RenameLink(RepId repId, long linkId, string newName)
        {
            RenameLinkMessage msg = new RenameLinkMessage();
            msg.RepId = repId;
            msg.LinkId = linkId;
            msg.NewName = newName;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameLink, msg, res);
        }

        /// <summary>
        /// Mirrors the first LinkObjects overload, with the same name and object id pair, but
        /// expects no result.
        /// </summary>
        void ILinkHandler.UnlinkObjects(RepId repId, string linkName, long srcObjId, long dstObjId)
        {
            UnlinkObjectsMessage msg = new UnlinkObjectsMessage();
            msg.RepId = repId;
            msg.LinkName = linkName;
            msg.SrcObjId = srcObjId;
            msg.DstObjId = dstObjId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.UnlinkObjects, msg, res);
        }

        /// <summary>
        /// Exposes the same invoker the proxy uses, so other code can reach it through
        /// IPlasticProtocolProxy.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }
    }

    /// <summary>
    /// Lock calls carry no RepId, unlike the link and marker calls in this file.
    /// </summary>
    public class LockHandlerProxy : ILockHandler, IPlasticProtocolProxy
    {
        private PlasticServer mServer;
        private IInvokeMethod mInvokeMethod;

        public LockHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The call takes no arguments, so an empty VoidMessage is sent as the request.
        /// </summary>
        IList<LockInfo> ILockHandler.ListLocks()
        {
            VoidMessage msg = new VoidMessage();
            LocksListResponseMessage res = new LocksListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.ListLocks, msg, res);
            return res.Locks;
        }

        /// <summary>
        /// The whole LockItem array and the workspace name travel in one message, making one Invoke
        /// call for all items.
        /// </summary>
        void ILockHandler.Lock(LockItem[] locks, string wkName)
        {
            LockMessage msg = new LockMessage();
            msg.Locks = locks;
            msg.WkName = wkName;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.Lock, msg, res);
        }

        /// <summary>
        /// Unlocking sends only the items; no workspace name goes with the request.
        /// </summary>
        void ILockHandler.UnLock(LockItem[] locks)
        {
            UnlockMessage msg = new UnlockMessage();
            msg.Locks = locks;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.Unlock, msg, res);
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }
    }

    /// <summary>
    /// Marker calls follow the link pattern, with every request carrying a RepId.
    /// </summary>
    public class MarkerHandlerProxy : IMarkerHandler, IPlasticProtocolProxy
    {
        private PlasticServer mServer;
        private IInvokeMethod mInvokeMethod;

        public MarkerHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// The whole MarkerInfo is sent for the existence check, not just an id or a name.
        /// </summary>
        bool IMarkerHandler.CheckMarkerExists(RepId repId, MarkerInfo mkInfo)
        {
            CheckMarkerExistsMessage msg = new CheckMarkerExistsMessage();
            msg.RepId = repId;
            msg.MarkerInfo = mkInfo;
            BoolResponseMessage res = new BoolResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckMarkerExists, msg, res);
            return res.Response;
        }

        /// <summary>
        /// As with CreateLink, callers should use the returned MarkerInfo rather than the mkInfo
        /// they passed.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(RepId repId, MarkerInfo mkInfo)
        {
            CreateMarkerMessage msg = new CreateMarkerMessage();
            msg.RepId = repId;
            msg.MarkerInfo = mkInfo;
            MarkerInfoResponseMessage res = new MarkerInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateMarker, msg, res);
            return res.MarkerInfo;
        }

        /// <summary>
        /// The timestamp overload uses its own message type and method identifier,
        /// CreateMarkerWithUtcTimeTicks.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(RepId repId, MarkerInfo mkInfo, ulong utcTimeTicks)
        {
            CreateMarkerWithUtcTimeTicksMessage msg = new CreateMarkerWithUtcTimeTicksMessage();
            msg.RepId = repId;
            msg.MarkerInfo = mkInfo;
            msg.UtcTimeTicks = utcTimeTicks;
            MarkerInfoResponseMessage res = new MarkerInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.CreateMarkerWithUtcTimeTicks, msg, res);
            return res.MarkerInfo;
        }

        void IMarkerHandler.DeleteMarker(RepId repId, long markerId)
        {
            DeleteMarkerMessage msg = new DeleteMarkerMessage();
            msg.RepId = repId;
            msg.MarkerId = markerId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteMarker, msg, res);
        }

        void IMarkerHandler.RenameMarker(RepId repId, long markerId, string newName)
        {
            RenameMarkerMessage msg = new RenameMarkerMessage();
            msg.RepId = repId;
            msg.MarkerId = markerId;
            msg.NewName = newName;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.RenameMarker, msg, res);
        }

        /// <summary>
        /// Sends a marker id and a changeset id together; the proxy itself does no validation of
        /// either.
        /// </summary>
        void IMarkerHandler.MarkChangeset(RepId repId, long markerId, long csetId)
        {
            MarkChangesetMessage msg = new MarkChangesetMessage();
            msg.RepId = repId;
            msg.MarkerId = markerId;
            msg.CsetId = csetId;
            VoidMessage res = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.MarkChangeset, msg, res);
        }

        MarkerInfo IMarkerHandler.GetMarkerInfo(RepId repId, long markerId)
        {
            GetMarkerInfoMessage msg = new GetMarkerInfoMessage();
            msg.RepId = repId;
            msg.MarkerId = markerId;
            MarkerInfoResponseMessage res = new MarkerInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetMarkerInfo, msg, res);
            return res.MarkerInfo;
        }

        MarkerInfo IMarkerHandler.GetMarkerInfoByName(RepId repId, string markerName)
        {
            GetMarkerInfoByNameMessage msg = new GetMarkerInfoByNameMessage();
            msg.RepId = repId;
            msg.MarkerName = markerName;
            MarkerInfoResponseMessage res = new MarkerInfoResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetMarkerInfoByName, msg, res);
            return res.MarkerInfo;
        }

        /// <summary>
        /// The response type is a list message, but its MarkerInfoList value is returned as the
        /// MarkerInfo[] the interface declares.
        /// </summary>
        MarkerInfo[] IMarkerHandler.GetMarkerList(RepId repId)
        {
            GetMarkerListMessage msg = new GetMarkerListMessage();
            msg.RepId = repId;
            MarkerInfoListResponseMessage res = new MarkerInfoListResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetMarkerList, msg, res);
            return res.MarkerInfoList;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }
    }

    /// <summary>
    /// Holds no state; each call builds a new proxy.
    /// </summary>
    public static class ProxyCreator
    {
        public static object Create(string objectName, PlasticServer plasticServer, IInvokeMethod invokeMethod)
        {
            // A C# switch on a string compares the exact characters, so "linkhandler" or
            // "LinkHandler " matches no case. A null objectName also matches nothing and ends at
            // the final return.
            switch (objectName)
            {
                // Every case passes the same plasticServer and invokeMethod it received, so all
                // proxies built from one pair share one invoker.
                case "RepositoryHandler":
                    return new RepositoryHandlerProxy(plasticServer, invokeMethod);
                case "BranchHandler":
                    return new BranchHandlerProxy(plasticServer, invokeMethod);
                case "TriggerHandler":
                    return new TriggerHandlerProxy(plasticServer, invokeMethod);
                case "LinkHandler":
                    return new LinkHandlerProxy(plasticServer, invokeMethod);
                case "AttributeHandler":
                    return new AttributeHandlerProxy(plasticServer, invokeMethod);
                case "MarkerHandler":
                    return new MarkerHandlerProxy(plasticServer, invokeMethod);
                case "LockHandler":
                    return new LockHandlerProxy(plasticServer, invokeMethod);
                case "ReviewHandler":
                    return new ReviewHandlerProxy(plasticServer, invokeMethod);
                case "ItemHandler":
                    return new ItemHandlerProxy(plasticServer, invokeMethod);
                case "InfoHandler":
                    return new InfoHandlerProxy(plasticServer, invokeMethod);
                case "SecurityHandler":
                    return new SecurityHandlerProxy(plasticServer, invokeMethod);
                case "CacheHandler":
                    return new CacheHandlerProxy(plasticServer, invokeMethod);
                case "ReplicationHandler":
                    return new ReplicationHandlerProxy(plasticServer, invokeMethod);
                case "ForwardHandler":
                    return new ForwardHandlerProxy(plasticServer, invokeMethod);
            }
            // Returns null for an unmatched name rather than throwing, so callers must check the
            // result before casting it to a handler interface.
            return null;
        }
    }
}
