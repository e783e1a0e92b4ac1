/*
 * Serves a single server call, GetObjectsDataFromCacheHandler. It reads the request from the
 * PlasticBinaryReader and calls Notify on the IStubReadFinished. It then asks the injected
 * ICacheHandler for the data of the listed revisions and wraps the returned DataPacket in a
 * DataPacketMessage.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class CacheHandlerStub : IStub
    {
        internal CacheHandlerStub(ICacheHandler handler)
        {
            mCacheHandler = handler;
            mMethodRange = new MethodRange();
        }

        public bool Handles(PlasticMethods method)
        {
            // Matches one code directly instead of checking a range.
            return method == PlasticMethods.GetObjectsDataFromCacheHandler;
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Any other code returns null, with nothing read and Notify not called.
            if (method == PlasticMethods.GetObjectsDataFromCacheHandler)
                return GetObjectsData(reader, finished);

            return null;
        }

        INetworkMessage GetObjectsData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectsDataFromCacheHandlerMessage msg = new GetObjectsDataFromCacheHandlerMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // The repository info, revision ids, types and segments are passed to the handler
            // exactly as they were read.
            DataPacket result = mCacheHandler.GetObjectsData(
                msg.RepInfo, msg.RevIds, msg.Types, msg.Segments);
            DataPacketMessage dataPacketMsg = new DataPacketMessage();
            dataPacketMsg.DataPacket = result;
            return dataPacketMsg;
        }

        ICacheHandler mCacheHandler;
        MethodRange mMethodRange;
    }
}
