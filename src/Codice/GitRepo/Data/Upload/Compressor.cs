/*
 * Compresses one upload fragment in place with zlib at best speed. It marks the fragment
 * uncompressed instead when compression is skipped, fails or would not shrink the data. After a
 * successful compression, the bytes saved are given back to the shared UploadingSizeLimit, so the
 * in-flight total follows compressed sizes. Exceptions are caught inside Compress and degrade to
 * storing the raw bytes.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Zlib;
using Codice.CM.Common.Zlib.Types;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.GitRepo.Data.Upload
{
    internal static class Compressor
    {
        internal static void Compress(
            ObjectData data, UploadingSizeLimit sizeLimit)
        {
            try
            {
                if (data.CompressionType == NONE_COMPRESSION_TYPE)
                    return;

                // Fragments under 256 bytes are stored raw; for example, a 100-byte fragment is
                // switched to NONE_COMPRESSION_TYPE and left untouched.
                if (data.DataLen < THRESHOLD_SIZE)
                {
                    mLog.DebugFormat(
                        "The data {0}:{1} is too small to be compressed. It's left uncompressed",
                        data.FIdObject, data.Segment);

                    data.CompressionType = NONE_COMPRESSION_TYPE;

                    return;
                }

                if (data.CompressionType != ZLIP_COMPRESSION_TYPE)
                {
                    mLog.WarnFormat(
                        "Not supported compression type {0} for {1}:{2}. It's Changed to Zlib",
                        (EnumCompressionType)data.CompressionType,
                        data.FIdObject, data.Segment);

                    data.CompressionType = ZLIP_COMPRESSION_TYPE;
                }

                // The output buffer is exactly the input size, so only output strictly smaller
                // than the input can succeed. Z_BUF_ERROR means the result did not fit, and below
                // it is treated as not worth compressing rather than as a failure.
                int compressedSize = data.DataLen;
                byte[] compressionBuffer = new byte[compressedSize];

                ZLibError error = ZLib.CompressWithLevel(
                    compressionBuffer, ref compressedSize,
                    data.Data, data.DataLen,
                    ZLibCompressionLevel.Z_BEST_SPEED);

                if (error != ZLibError.Z_OK &&
                    error != ZLibError.Z_BUF_ERROR)
                {
                    mLog.WarnFormat(
                        "Compression failed for {0}:{1}. It's left uncompressed. Error:{2}",
                        data.FIdObject, data.Segment, error);

                    data.CompressionType = NONE_COMPRESSION_TYPE;

                    return;
                }

                if (compressedSize >= data.DataLen || error == ZLibError.Z_BUF_ERROR)
                {
                    mLog.DebugFormat(
                        "The compressed size is bigger than originial size for {0}:{1}. It's left uncompressed.",
                        data.FIdObject, data.Segment);

                    data.CompressionType = NONE_COMPRESSION_TYPE;

                    return;
                }

                // Example: 4,194,304 raw bytes compressed to 1,000,000 release 3,194,304 bytes
                // from sizeLimit, offsetting part of the AddSize made when the fragment was read.
                int sizeDifference = data.DataLen - compressedSize;
                sizeLimit.RemoveSize(sizeDifference);

                data.Data = compressionBuffer;
                data.DataLen = compressedSize;
            }
            catch (Exception ex)
            {
                data.CompressionType = NONE_COMPRESSION_TYPE;

                mLog.WarnFormat(
                    "Compression failed for {0}:{1}. It's left uncompressed. Error:{2}",
                    data.FIdObject, data.Segment, ex.Message);
            }
        }

        static ILog mLog = LogManager.GetLogger("git");

        const short NONE_COMPRESSION_TYPE = 0;
        const short ZLIP_COMPRESSION_TYPE = 2;
        const int THRESHOLD_SIZE = 256;
    }
}
