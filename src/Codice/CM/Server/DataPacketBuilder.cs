/*
 * Wraps one DataPacket with the writer taken from it and a list of data requests not yet resolved.
 * Crypto info is set before the first writer is taken. Reset clears the pending requests and ends
 * the current writer before taking a new one from the same packet, so the packet object outlives
 * every reset.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public class DataPacketBuilder
    {
        public DataPacketBuilder() : this(null, null) { }
        
        public DataPacketBuilder(
            IDataPacketDecryptor decryptor,
            IDataPacketEncryptor encryptor)
        {
            mDataPacket.SetCryptoInfo(decryptor, encryptor);
            mWriter = mDataPacket.GetWriter();
        }

        public DataPacket Packet { get { return mDataPacket; } }

        public List<DataRequest> Unsolved { get { return mUnsolvedList; } }

        public DataPacketWriter GetWriter()
        {
            return mWriter;
        }
        
        /// <summary>
        /// Linear scan that removes and returns only the first request with a matching objId, or
        /// null when none matches; later requests with the same id stay in the list.
        /// </summary>
        public DataRequest DeleteUnsolved(long objId)
        {
            for (int i = 0; i < mUnsolvedList.Count; i++)
            {
                DataRequest request = mUnsolvedList[i];
                if (request.objId == objId)
                {
                    mUnsolvedList.RemoveAt(i);
                    return request;
                }
            }
            return null;
        }
        
        public void Reset()
        {
            mUnsolvedList.Clear();
            mWriter.EndWrite();
            mWriter = mDataPacket.GetWriter();
        }

        DataPacketWriter mWriter = null;
        
        DataPacket mDataPacket = new DataPacket();

        List<DataRequest> mUnsolvedList = new List<DataRequest>();
    }
}
