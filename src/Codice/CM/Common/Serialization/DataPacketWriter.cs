/*
 * Appends records to a DataPacket's buffer and counts them. Offset 0 holds a uint32 count that
 * starts as 0. EndWrite stores the final position as the packet size, goes back to rewrite the
 * count, and closes the stream, so it has to be the last call. A segment record is header 1,
 * object id, compression, segment number, last flag, then an int32 length and the bytes, or the
 * crypto handler's output. A directory record is header 0, revision id, child count and the
 * serialized children. ObjectInfoReader reads these two record kinds back.
 */
using System;
using System.Collections;
using System.IO;

using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public class DataPacketWriter
    {
        //-- Statistics
        static ILog log = LogManager.GetLogger("DataPacket");

        DataPacket mPacket;
        MemoryStream mData;
        PlasticBinaryWriter mWriter;
        uint mCount;
        int mIni = Environment.TickCount;
        /// <summary>
        /// Static, so it totals megabytes across every writer in the process.
        /// </summary>
        static float mMbSent = 0;

        internal DataPacketWriter(DataPacket packet)
        {
            mPacket = packet;
            // The MemoryStream wraps the packet's existing buffer, so writes cannot grow past that
            // buffer's length.
            mData = new MemoryStream(mPacket.GetBuffer());
            mWriter = new PlasticBinaryWriter(mData);

            // mCount is still 0 here; this reserves the slot that EndWrite overwrites.
            mWriter.WriteUInt32(mCount);
        }

        public void WriteData(
            long fidobj, short compression, ulong segment,
            bool bLast, byte[] data)
        {
            WriteData(fidobj, compression, segment, bLast, data, data.Length);
        }

        public void WriteData(
            long fidobj, short compression, ulong segment,
            bool bLast, byte[] data, int dataLen)
        {
            mCount++;
            mWriter.WriteInt16(WRITE_REVISION_OBJECT_HEADER_REVISIONOBJECT);
            mWriter.WriteInt64(fidobj);

            // With a crypto handler, the compression value written can have its encryption bits
            // changed to describe the payload that follows.
            WriteCompression(compression);

            mWriter.WriteUInt64(segment);
            mWriter.WriteBool(bLast);

            // An empty segment writes just a zero length and never reaches the crypto handler.
            if (dataLen == 0)
            {
                mWriter.WriteInt32(0);
                return;
            }

            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteInt32(dataLen);
                mWriter.WriteBytes(data, 0, dataLen);
                return;
            }

            mPacket.CryptoDataHandler.WriteCypheredData(
                fidobj, data, dataLen, compression, mWriter);
        }

        void WriteCompression(short compression)
        {
            if (mPacket.CryptoDataHandler == null)
            {
                mWriter.WriteInt16(compression);
                return;
            }

            mWriter.WriteInt16(mPacket.CryptoDataHandler.GetCompression(compression));
        }

        /// <summary>
        /// A raw blob counts as a record but gets no header, so the caller's bytes must form a
        /// complete record for readers.
        /// </summary>
        public void WriteData(byte[] fileBlob, int len)
        {
            mCount++;
            mWriter.WriteBytes(fileBlob, 0, len);
        }

        public void WriteDirectory(long revId, IList children)
        {
            mCount++;
            mWriter.WriteInt16(WRITE_REVISION_OBJECT_HEADER_DIRECTORY);
            mWriter.WriteInt64(revId);
            mWriter.WriteInt32(children.Count);

            if (children.Count == 0)
                return;

            foreach (ChildItem it in children)
            {
                SerializedObjectManager.SerializeChildItem(it, mWriter);
            }
        }

        public void EndWrite()
        {
            // Position includes the four-byte count field as well as the records.
            float sendedMb = mData.Position / 1024f / 1024f;
            mMbSent = mMbSent + sendedMb;
            log.DebugFormat(
                "{0:f2} Mb in {1} ms. Total sent {2:f2} Mb",
                sendedMb, Environment.TickCount - mIni, mMbSent);

            mPacket.SetSize(mData.Position);
            mWriter.Seek(0, SeekOrigin.Begin);
            mWriter.WriteUInt32(mCount);
            mWriter.Close();
            mWriter = null;
            mData.Close();
            mData = null;
        }

        /// <summary>
        /// This returns the live stream position while writing and the packet's stored size after
        /// EndWrite.
        /// </summary>
        public long GetSize()
        {
            if (mData != null)
                return mData.Position;

            return mPacket.GetSize();
        }

        public bool IsEmpty()
        {
            return mCount == 0;
        }

        const short WRITE_REVISION_OBJECT_HEADER_DIRECTORY = 0;
        const short WRITE_REVISION_OBJECT_HEADER_REVISIONOBJECT = 1;
    }
}
