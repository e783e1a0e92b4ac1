/*
 * Adapts a DataPacketBuilder to the proxy's save-result interface. Blob bytes go into the
 * builder's writer, and blobs that could not be supplied are queued in its Unsolved list as data
 * requests. Size, emptiness and reset calls read or clear that same builder, so the caller and
 * this adapter share one packet state.
 */
using Codice.CM.Data;
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.PlasticCacheServer
{
    internal class ProxySavePackageResult : Proxy.ISaveResult
    {
        internal ProxySavePackageResult(
            DataPacketBuilder packetBuilder)
        {
            mPacketBuilder = packetBuilder;
        }

        void Proxy.ISaveResult.SaveBlob(byte[] data, int dataSize)
        {
            mPacketBuilder.GetWriter().WriteData(data, dataSize);
        }

        void Proxy.ISaveResult.SaveMissingBlob(DataObjIdPlusSegment request)
        {
            DataRequest dataRequest = new DataRequest();
            dataRequest.objId = request.ObjId;
            dataRequest.segment = request.Segment;
            dataRequest.type = EnumDataType.enData;

            mPacketBuilder.Unsolved.Add(dataRequest);
        }

        bool Proxy.ISaveResult.IsEmpty()
        {
            return mPacketBuilder.GetWriter().IsEmpty();
        }

        long Proxy.ISaveResult.GetResultSizeInBytes()
        {
            long result = mPacketBuilder.GetWriter().GetSize();

            // A negative writer size is reported as 0, so callers never get a negative byte count.
            return result < 0 ? 0 : result;
        }

        void Proxy.ISaveResult.ResetResult()
        {
            mPacketBuilder.Reset();
        }

        readonly DataPacketBuilder mPacketBuilder;
    }
}
