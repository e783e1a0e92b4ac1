/*
 * Compresses byte arrays with zlib at its fastest level and prefixes the output with a four-byte
 * marker; it also reverses the process. Compress returns a plain copy without the marker when zlib
 * fails or the result is not smaller. Readers therefore rely on the marker: Uncompress, when asked
 * to check the header, hands back input without the marker unchanged and returns false. ReadHeader
 * and WriteNoCompressedHeader work on streams, using a second four-byte pattern to mark
 * uncompressed content. Uncompressed output goes into a buffer from FlexibleBufferPool.Shared,
 * which is replaced by a larger one until zlib reports success.
 */
using System;
using System.IO;

using Codice.CM.Common.Zlib;
using Codice.CM.Common.Zlib.Types;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Common.Serialization
{
    public class Compression
    {
        public enum Type
        {
            Compressed,
            NotCompressed,
            Unknown
        };

        public byte[] Compress(byte[] data, long dataLen)
        {
            int iIni = Environment.TickCount;

            int compressedLen = Codice.CM.Common.Compression.GetInitialCompressedLength((int)dataLen);
            byte[] compressedData = new byte[compressedLen];

            try
            {
                ZLibError err = ZLib.CompressWithLevel(compressedData,
                    ref compressedLen, data, (int)dataLen,
                    ZLibCompressionLevel.Z_BEST_SPEED);

                // If zlib fails or the output is not smaller than the input, the data comes back
                // as a raw copy with no header. For example, 100 bytes that compress to 100 or
                // more are returned as they were.
                if (err != ZLibError.Z_OK || compressedLen >= dataLen)
                {
                    byte[] result = new byte[dataLen];
                    System.Buffer.BlockCopy(
                        data, 0, result, 0, (int)dataLen);
                    return result;
                }

                // On success the result is the header followed by the compressed bytes. For
                // example, 1000 bytes compressed to 300 give a 304-byte array.
                byte[] headedData = new byte[compressedLen + HEADER_LEN];

                headedData[0] = COMPRESSED_DATA_BEGIN_0;
                headedData[1] = COMPRESSED_DATA_BEGIN_1;
                headedData[2] = COMPRESSED_DATA_BEGIN_2;
                headedData[3] = COMPRESSED_DATA_BEGIN_3;

                Array.Copy(
                    compressedData, 0,
                    headedData, HEADER_LEN, compressedLen);

                return headedData;
            }
            finally
            {
                compressedData = null;

                // Logging sits in finally so both return paths log. On the raw-copy path the
                // logged length is zlib's value, not the returned one.
                log.InfoFormat(
                   "Compressed {0} bytes in {1} bytes. Time: {2} ms.",
                   dataLen, compressedLen, Environment.TickCount - iIni);
            }
        }

        public bool Uncompress(
            byte[] data, int dataLen, bool bCheckHeader,
            out byte[] outData, out int outLen)
        {
            // Empty input returns immediately, before any header byte is indexed.
            if (data.Length == 0)
            {
                outLen = 0;
                outData = data;
                return false;
            }

            int iIni = Environment.TickCount;

            // Data without the compressed marker is treated as not compressed and returned whole,
            // with false.
            if (bCheckHeader &&
                !CheckHeader(data))
            {
                outLen = data.Length;
                outData = data;
                return false;
            }

            if (bCheckHeader)
            {
                // The header is stripped in place by shifting the caller's array left by four
                // bytes, so data is modified and dataLen drops by four.
                dataLen -= HEADER_LEN;
                System.Buffer.BlockCopy(data, HEADER_LEN, data, 0, dataLen);
            }

            // This starts with a 5 MB pooled buffer. outLen is set to the buffer's actual length,
            // which zlib treats as the available capacity.
            outData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                BUFFER_SIZE_WHEN_UNCOMPRESSING);
            outLen = outData.Length;

            try
            {
                ZLibError zlError = ZLibError.Z_OK;

                do
                {
                    zlError = ZLib.Uncompress(outData, ref outLen, data, dataLen);
                    if (zlError != ZLibError.Z_OK)
                    {
                        // Z_BUF_ERROR means the output buffer was too small. The length left in
                        // outLen is doubled, the old buffer is returned to the pool, and a buffer
                        // of the new size is taken before retrying.
                        if (zlError == ZLibError.Z_BUF_ERROR)
                        {
                            outLen *= 2;
                            FlexibleBufferPool.Shared.ReturnBuffer(outData);
                            outData = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(outLen);
                        }
                        else
                        {
                            // Any other zlib error gives the buffer back to the pool before
                            // throwing, so only a successful call leaves outData holding a pool
                            // buffer.
                            log.ErrorFormat(
                                "Error {0} while uncompressing.",
                                zlError);
                            FlexibleBufferPool.Shared.ReturnBuffer(outData);
                            throw new InvalidDataException(
                                string.Format("Error {0} while uncompressing.", zlError));
                        }
                    }
                } while (zlError != ZLibError.Z_OK);

                return true;
            }
            finally
            {
                log.InfoFormat(
                    "Uncompressed {0} bytes in {1} bytes. Time: {2} ms.",
                    dataLen, outLen, Environment.TickCount - iIni);
            }
        }

        bool CheckHeader(byte[] data)
        {
            return data[0] == COMPRESSED_DATA_BEGIN_0 &&
                   data[1] == COMPRESSED_DATA_BEGIN_1 &&
                   data[2] == COMPRESSED_DATA_BEGIN_2 &&
                   data[3] == COMPRESSED_DATA_BEGIN_3;
        }

        /// <summary>
        /// All four bytes are consumed whatever the result. Stream.ReadByte yields -1 at the end of
        /// the stream, which matches neither pattern and so gives Unknown.
        /// </summary>
        public Type ReadHeader(Stream s)
        {
            int data0 = s.ReadByte();
            int data1 = s.ReadByte();
            int data2 = s.ReadByte();
            int data3 = s.ReadByte();

            if (data0 == COMPRESSED_DATA_BEGIN_0 &&
                data1 == COMPRESSED_DATA_BEGIN_1 &&
                data2 == COMPRESSED_DATA_BEGIN_2 &&
                data3 == COMPRESSED_DATA_BEGIN_3)
                return Type.Compressed;

            if (data0 == NO_COMPRESSED_DATA_BEGIN_0 &&
                data1 == NO_COMPRESSED_DATA_BEGIN_1 &&
                data2 == NO_COMPRESSED_DATA_BEGIN_2 &&
                data3 == NO_COMPRESSED_DATA_BEGIN_3)
                return Type.NotCompressed;

            return Type.Unknown;
        }

        public void WriteNoCompressedHeader(Stream s)
        {
            s.WriteByte(NO_COMPRESSED_DATA_BEGIN_0);
            s.WriteByte(NO_COMPRESSED_DATA_BEGIN_1);
            s.WriteByte(NO_COMPRESSED_DATA_BEGIN_2);
            s.WriteByte(NO_COMPRESSED_DATA_BEGIN_3);
        }

        /// <summary>
        /// The compressed and uncompressed markers differ, so ReadHeader can tell them apart.
        /// </summary>
        const byte NO_COMPRESSED_DATA_BEGIN_0 = 16;
        const byte NO_COMPRESSED_DATA_BEGIN_1 = 18;
        const byte NO_COMPRESSED_DATA_BEGIN_2 = 19;
        const byte NO_COMPRESSED_DATA_BEGIN_3 = 18;

        const byte COMPRESSED_DATA_BEGIN_0 = 17;
        const byte COMPRESSED_DATA_BEGIN_1 = 16;
        const byte COMPRESSED_DATA_BEGIN_2 = 17;
        const byte COMPRESSED_DATA_BEGIN_3 = 16;

        const int HEADER_LEN = 4;

        /// <summary>
        /// DataPacket also uses this value as the size of its pooled packet buffer.
        /// </summary>
        internal const int BUFFER_SIZE_WHEN_UNCOMPRESSING = 5 * 1024 * 1024;
        static readonly ILog log = LogManager.GetLogger("Serialization");
    }
}
