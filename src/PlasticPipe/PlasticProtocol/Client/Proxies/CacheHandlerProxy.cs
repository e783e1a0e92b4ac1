/*
 * Implements ICacheHandler over the Plastic protocol with a single call. The four arguments go
 * into one request message, and the DataPacket of the reply is returned. The server and invoker
 * are set by the constructor.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Client side of ICacheHandler: sends the request that CacheHandlerStub reads and returns the
    /// data packet of its reply.
    /// </summary>
    public class CacheHandlerProxy : ICacheHandler, IPlasticProtocolProxy
    {
        public CacheHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        DataPacket ICacheHandler.GetObjectsData(
            RepositoryInfo repInfo,
            LongArray revIds,
            EnumDataType[] types,
            ULongArray segments)
        {
            GetObjectsDataFromCacheHandlerMessage msg = new GetObjectsDataFromCacheHandlerMessage();
            msg.RepInfo = repInfo;
            msg.RevIds = revIds;
            msg.Types = types;
            msg.Segments = segments;
            DataPacketMessage res = new DataPacketMessage();
            // The request is sent under GetObjectsDataFromCacheHandler, and the data packet is
            // read from res once Invoke returns.
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectsDataFromCacheHandler, msg, res);
            return res.DataPacket;
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
