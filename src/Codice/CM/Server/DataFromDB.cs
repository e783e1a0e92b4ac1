/*
 * Reads a revision's data blob from the repository database segment by segment and writes it,
 * decompressed, to a new temporary file whose path is returned. Segment 0 is fetched first and
 * refused if encrypted. A blob that fits in one segment is then written in one go; otherwise a
 * file stream is opened and segments 1, 2 and onward are appended until one is flagged as the
 * last. Each compressed segment is decompressed on its own into a pooled buffer that is handed
 * back after the write.
 */
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.Utils;
using Codice.Utils.Buffers;

namespace Codice.CM.Server
{
    public static class DataFromDB
    {
        public static string WriteToTemporaryFile(RepId repId, long revId)
        {
            return WriteToTemporaryFileWithExtension(
                repId, revId, string.Empty);
        }

        public static string WriteToTemporaryFileWithExtension(
            RepId repId, long revId, string extension)
        {
            // Returns null, writing nothing, when the database returns no data for segment 0.
            ObjectDataInfo objDataInfo = ReadDataFromDB(repId, revId, 0);
            if (objDataInfo == null)
                return null;

            // Only the first segment's compression type is checked, and an encrypted blob throws a
            // CmException before any data is written.
            EncryptedData.CheckEncrypted(objDataInfo.CompressionType);

            string tmpPath = TempPath.GetTempFilePathWithExtension(extension);

            // A single-segment blob bypasses the shared stream and is written by WriteDataToFile,
            // which opens its own file.
            if (objDataInfo.bLastSegment)
            {
                WriteDataToFile(
                    objDataInfo.Data, objDataInfo.CompressionType, tmpPath);

                return tmpPath;
            }

            using (FileStream tmpFS = new FileStream(
                tmpPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                WriteSegmentDataToStream(
                    objDataInfo.Data, objDataInfo.CompressionType, tmpFS);

                // Segment numbers are pre-incremented, so the loop requests segments 1, 2, 3 and
                // so on, stopping right after the one whose bLastSegment is set.
                ulong nSegment = 0;
                while (!objDataInfo.bLastSegment)
                {
                    objDataInfo = ReadDataFromDB(repId, revId, ++nSegment);

                    WriteSegmentDataToStream(
                        objDataInfo.Data, objDataInfo.CompressionType, tmpFS);
                }
            }

            return tmpPath;
        }

        internal static ObjectDataInfo ReadDataFromDB(
            RepId repId, long revId, ulong segment)
        {
            // Requests exactly one segment of one object; an empty result list becomes null.
            DataRequest request = new DataRequest();
            request.objId = revId;
            request.segment = segment;
            request.type = EnumDataType.enData;

            IList<ObjectDataInfo> objDataInfoList = DataQueryFactory.GetBlobQuery().
                GetDataForObjects(repId, new DataRequest[] { request });

            return objDataInfoList.Count > 0 ? objDataInfoList[0] : null;
        }

        internal static void WriteSegmentDataToStream(byte[] data,
            EnumCompressionType compression, Stream stream)
        {
            // Uncompressed segments are written straight from the database array, without taking a
            // pooled buffer.
            if (compression == EnumCompressionType.None)
            {
                stream.Write(data, 0, data.Length);
                return;
            }

            // The pooled buffer is returned in the finally block even if decompression or the
            // write throws. Only the byte count Uncompress reports is written, not the whole
            // buffer.
            byte[] dataUncompressed = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(FROM_DB_BUFFER_SIZE);
            try
            {
                int uncompressed = Compression.Uncompress(compression,
                    data, data.Length, dataUncompressed);

                stream.Write(dataUncompressed, 0, uncompressed);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(dataUncompressed);
            }
        }

        static void WriteDataToFile(byte[] data,
            EnumCompressionType compression, string path)
        {
            // Same decompression steps as WriteSegmentDataToStream, but the target is a file
            // opened and closed just for this one segment.
            if (compression == EnumCompressionType.None)
            {
                WriteBytesToFile(path, data, data.Length);
                return;
            }

            byte[] dataUncompressed = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(FROM_DB_BUFFER_SIZE);
            try
            {
                int uncompressed = Compression.Uncompress(
                    compression, data, data.Length, dataUncompressed);
                WriteBytesToFile(path, dataUncompressed, uncompressed);
            }
            finally
            {
                FlexibleBufferPool.Shared.ReturnBuffer(dataUncompressed);
            }
        }

        static void WriteBytesToFile(
            string path, byte[] dataUncompressed, int uncompressed)
        {
            // FileMode.Create truncates any existing file at the path, and FileShare.Read lets
            // other readers open it while it is being written.
            using (FileStream file = new FileStream(path,
                FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                file.Write(dataUncompressed, 0, uncompressed);
            }
        }

        /// <summary>
        /// Size requested from the pool for each decompression buffer.
        /// </summary>
        const int FROM_DB_BUFFER_SIZE = 5242880;
    }
}
