/*
 * Encodes a directory's child entries into one binary blob and decodes them back. GetData writes
 * an Int32 count followed by each child through ChildItemSerializer into a pooled buffer. It then
 * compresses that data with zlib at best-speed level, falling back to the raw bytes when
 * compression fails or makes the data larger; the out flag tells the caller which form it
 * received. The read methods reverse the process: GetChildren inflates compressed input into
 * another pooled buffer, and ReadChildren parses the count and records with a delegate chosen by
 * the caller, giving ChildItem objects, tree nodes or name–revision pairs.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Common;

using Codice.Utils.Buffers;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Zlib;
using Codice.CM.Common.Zlib.Types;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Server.Serialization;

using Codice.LogWrapper;
using Compression = Codice.CM.Common.Compression;

namespace Codice.CM.Data
{
    public class ChildrenBlobber
    {
        static readonly ILog mLog = LogManager.GetLogger("ChildrenBlobber");

        public byte[] GetData(List<Codice.CM.Common.ChildItem> children, out int dstLen, out bool bIsCompressed)
        {
            // A MemoryStream over a supplied array cannot grow, so the serialized children must
            // fit in this pooled buffer; writing past its end throws NotSupportedException.
            byte[] buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5242880);

            try
            {
                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    PlasticBinaryWriter writer = new PlasticBinaryWriter(ms, Encoding.Unicode);
                    writer.WriteInt32(children.Count);

                    // Ends up holding the last child's DirectoryRevisionId, or -1 for an empty
                    // list; Compress uses it only in log messages.
                    long dirRevId = -1;
                    foreach (ChildItem child in children)
                    {
                        dirRevId = child.DirectoryRevisionId;
                        mChildSerializer.WriteChild(writer, child);
                    }
                    // Read before Close, while the stream is still open.
                    long dataLen = ms.Position;

                    writer.Close();

                    // Compress copies into a newly allocated array, so the result does not refer
                    // to the pooled buffer returned in finally.
                    return Compress(dirRevId, buffer, dataLen, out dstLen, out bIsCompressed);
                }
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Each decoded child has its DirectoryRevisionId overwritten with dirRevId. The cast in
        /// the loop requires ReadChildAsChildItem to return ChildItem objects.
        /// </summary>
        public IList GetChildrenAsChildItemInfo(long dirRevId, byte[] compressedData, int dataLen, bool bIsCompressed)
        {
            IList children = GetChildren(
                compressedData, dataLen,
                mChildSerializer.ReadChildAsChildItem,
                bIsCompressed);

            foreach (ChildItem child in children)
            {
                child.DirectoryRevisionId = dirRevId;
            }

            return children;
        }

        public IList GetChildrenAsTreeNodes(byte[] compressedData, int dataLen, bool bIsCompressed)
        {
            return GetChildren(
                compressedData, dataLen,
                mChildSerializer.ReadChildAsTreeNode, 
                bIsCompressed);
        }

        /// <summary>
        /// Returns the RevId of the first child whose name matches, or -1 when none matches,
        /// including for an empty blob. The comparison uses string.Compare with the current
        /// culture, honouring bIgnoreCase.
        /// </summary>
        public long GetRevisionIdByName(
            byte[] compressedData, int dataLen, bool bIgnoreCase, string name, bool bIsCompressed)
        {
            IList children = GetChildren(
                compressedData, dataLen,
                mChildSerializer.ReadAsChildNameRevId,
                bIsCompressed);

            foreach(BaseChildItemSerializer.ChildNameRevId child in children)
            {
                if (string.Compare(child.Name, name, bIgnoreCase) == 0)
                    return child.RevId;
            }

            return -1;
        }

        static IList GetChildren(byte[] compressedData, int dataLen,
            DoReadChild builder, bool bIsCompressed)
        {
            // The check is on the array length, not on dataLen; uncompressed input is parsed from
            // the array directly, and dataLen is not used on that path.
            if (compressedData.Length == 0)
                return new ArrayList();

            if (!bIsCompressed)
                return ReadChildren(compressedData, builder);

            byte[] uncompressedData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                5242880);

            try
            {
                // The decompressed size is bounded by the 5242880-byte pooled buffer. A zlib error
                // is logged and thrown, so the buffer is not parsed.
                Uncompress(compressedData, dataLen, uncompressedData);
                return ReadChildren(uncompressedData, builder);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(uncompressedData);
            }
        }

        static ArrayList ReadChildren(byte[] data, DoReadChild builder)
        {
            // Stays -1 in the error log when the count itself could not be read; a negative count
            // makes the ArrayList constructor throw.
            int iChildrenCount = -1;
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    PlasticBinaryReader br = new PlasticBinaryReader(ms, Encoding.Unicode);

                    iChildrenCount = br.ReadInt32();

                    ArrayList res = new ArrayList(iChildrenCount);

                    for (int i = 0; i < iChildrenCount; ++i)
                        res.Add(builder(br));
                    
                    return res;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error ReadChildren. Size {0}. {1}",
                    iChildrenCount, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Example: 1000 serialized bytes that deflate to 300 give dstLen 300 and bIsCompressed
        /// true. If they deflate to 1010, the 1000 raw bytes are copied into outbuffer, dstLen
        /// becomes 1000 and bIsCompressed false. Equal sizes stay compressed. The returned array
        /// can be longer than dstLen, so callers must use dstLen.
        /// </summary>
        byte[] Compress(long directoryRevId, byte[] data, long dataLen, out int dstLen, out bool bIsCompressed)
        {
            int iTimeStart = Environment.TickCount;
            // Starts as the output capacity handed to zlib and is replaced by the compressed size
            // on return.
            dstLen = Compression.GetInitialCompressedLength((int)dataLen);
            byte[] outbuffer = new byte[dstLen];

            var err = ZLib.CompressWithLevel(outbuffer, ref dstLen, data, (int)dataLen, ZLibCompressionLevel.Z_BEST_SPEED);
            if (err != ZLibError.Z_OK)
            {
                mLog.DebugFormat("Error compressing data for directory revId {0}. Error: {1}",
                    directoryRevId, err.ToString());

                bIsCompressed = false;

                // On this path dstLen is reset to dataLen, as in the size-check path below.
                dstLen = (int)dataLen;
                Array.Copy(data, outbuffer, dataLen);
                return outbuffer;
            }

            if (dataLen < dstLen)
            {
                mLog.DebugFormat("Error compressing data for directory revId {0}. Compressed is larger than uncompressed.",
                    directoryRevId);

                bIsCompressed = false;

                dstLen = (int)dataLen;
                Array.Copy(data, outbuffer, dataLen);
                return outbuffer;
            }

            mLog.DebugFormat("Compressed {0} bytes in {1} bytes. Time: {2} ms.",
                dataLen, dstLen, Environment.TickCount - iTimeStart);
            bIsCompressed = true;

            return outbuffer;
        }

        static void Uncompress(byte[] data, int dataLen, byte[] outData)
        {
            int iTimeStart = Environment.TickCount;
            // Passed in as the capacity and set by zlib to the inflated size, which is the value
            // logged below.
            int outDataLength = outData.Length;

            var err = ZLib.Uncompress(outData, ref outDataLength, data, dataLen);

            if (err != ZLibError.Z_OK)
            {
                mLog.DebugFormat("Error uncompressing data. Error {0}", err.ToString());
                throw new InvalidDataException(
                    string.Format("Error uncompressing data. Error {0}", err.ToString()));
            }

            mLog.DebugFormat("Uncompressed {0} bytes in {1} bytes. Time: {2} ms.",
    dataLen, outDataLength, Environment.TickCount - iTimeStart);
        }

        ChildItemSerializer mChildSerializer = new ChildItemSerializer();

        private delegate object DoReadChild(PlasticBinaryReader reader);
    }
}
