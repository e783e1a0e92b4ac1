using System;
using Codice.CM.Common.Zlib.Types;

namespace Codice.CM.Common
{
    /// <summary>
    /// Compression of data blocks; small inputs are stored uncompressed.
    /// </summary>
    public static class Compression
    {
        /// <summary>
        /// Below 256 bytes the data is never compressed.
        /// </summary>
        const int THRESHOLD_SIZE = 256;

        public static bool IsCompressionNeeded(EnumCompressionType compressionType, int dataLength)
        {
            if (compressionType == EnumCompressionType.None)
                return false;

            if (dataLength < THRESHOLD_SIZE)
                return false;

            // Only ZLib counts; any other type besides None also returns false.
            return compressionType == EnumCompressionType.ZLib;
        }

        /// <summary>
        /// Example: 1000 bytes gives ceil(1001) + 12 = 1013 bytes of destination buffer.
        /// </summary>
        public static int GetInitialCompressedLength(int dataLength)
        {
            // based off ZLib compressBound() formula: dataLength + (dataLength >> 12) + (dataLength >> 14) + (dataLength >> 25) + 13
            // recalculated so that we don't lose precision: dataLength * 1.001 + 12
            return (int)Math.Ceiling(dataLength * 1.001f) + 12;
        }

        /// <summary>
        /// Returns true only when zlib succeeded and the output is strictly smaller than the input;
        /// dstLen holds the buffer size on entry and the compressed size on exit.
        /// </summary>
        public static bool TryCompressWithZlib(byte[] data, int dataLength, byte[] compressedData, ref int dstLen)
        {
            if (dataLength < Compression.THRESHOLD_SIZE)
                return false;

            ZLibError err = Codice.CM.Common.Zlib.ZLib.CompressWithLevel(
                compressedData,
                ref dstLen,
                data,
                dataLength,
                ZLibCompressionLevel.Z_BEST_SPEED);

            // if there was an error and it's not Z_BUF_ERROR, return false
            if (err != ZLibError.Z_OK && err != ZLibError.Z_BUF_ERROR)
                return false;

            // if target buffer is greater or equal than input OR result code is a Z_BUF_ERROR, return false
            if (dstLen >= dataLength || err == ZLibError.Z_BUF_ERROR)
                return false;

            // success
            return true;
        }

        /// <summary>
        /// Returns the number of bytes written to output; 0 for empty input, None, or an unknown
        /// type.
        /// </summary>
        public static int Uncompress(EnumCompressionType compression, byte[] input, int inputLen, byte[] output)
        {
            if (input.Length == 0 || inputLen == 0)
                return 0;

            if (compression == EnumCompressionType.None)
                return 0;

            if (compression == EnumCompressionType.ZLib)
            {
                // The whole output array is the limit; too small a buffer makes zlib fail and this
                // throws.
                int uncompressedLength = output.Length;
                ZLibError zerr = Codice.CM.Common.Zlib.ZLib.Uncompress(output, ref uncompressedLength, input, inputLen);

                // Any zlib failure surfaces as a plain Exception carrying the error name.
                if (zerr != ZLibError.Z_OK)
                    throw new Exception(zerr.ToString());

                return uncompressedLength;
            }

            return 0;
        }
    }
}
