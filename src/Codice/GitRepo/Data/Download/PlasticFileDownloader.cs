/*
 * Downloads revision contents from a repository's stored data into local files. It either streams
 * one large revision segment by segment, or writes several revisions out of a single packet. The
 * two entry points borrow two pooled 4 MB buffers, one for raw packet data and one for zlib
 * output, and pass them to private workers. Those workers read packets through DataRetriever and
 * write each fragment through WriteDataToFile. Whoever receives a packet or reader releases it in
 * a finally block, and failures are logged instead of thrown, with unwritten paths left as empty
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Zlib;
using Codice.CM.Common.Zlib.Types;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.GitRepo.Data.Download
{
    internal static class PlasticFileDownloader
    {
        /// <summary>
        /// Any exception, whether from buffer pooling, the query or disk writes, is logged and
        /// replaced by an empty file at path. Callers therefore never see a throw from here, and
        /// they find a file unless creating the empty one fails too.
        /// </summary>
        internal static void DownloadBigFile(RepId repId, long revId, string path)
        {
            try
            {
                const int FRAGMENT_SIZE = 4 * MB;

                // The nested try/finally pairs return each buffer to the pool even when taking the
                // second buffer or the download throws. The compression buffer goes back first
                // because it was taken last.
                byte[] readBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(FRAGMENT_SIZE);
                try
                {
                    byte[] compressionBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(FRAGMENT_SIZE);
                    try
                    {
                        DownloadBigFile(repId, revId, path, readBuffer, compressionBuffer);
                    }
                    finally
                    {
                        FlexibleBufferPool.Shared.ReturnBuffer(compressionBuffer);
                    }
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(readBuffer);
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "The revision {0} on repository {1} cannot be downloaded. Error: {2}",
                    revId, repId, ex.Message);

                TryCreateAnEmptyFile(path);
            }
        }

        /// <summary>
        /// The private DownloadFiles removes each entry it writes from filesToDownloadByRevId, so
        /// whatever remains afterwards was missing or failed. The caller's dictionary is therefore
        /// modified by this call.
        /// </summary>
        internal static void DowloadFiles(RepId repId, Dictionary<long, string> filesToDownloadByRevId)
        {
            try
            {
                const int FRAGMENT_SIZE = 4 * MB;

                byte[] readBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(FRAGMENT_SIZE);
                try
                {
                    byte[] compressionBuffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(FRAGMENT_SIZE);
                    try
                    {
                        DownloadFiles(repId, filesToDownloadByRevId, readBuffer, compressionBuffer);
                    }
                    finally
                    {
                        FlexibleBufferPool.Shared.ReturnBuffer(compressionBuffer);
                    }
                }
                finally
                {
                    FlexibleBufferPool.Shared.ReturnBuffer(readBuffer);
                }

                // Example: requesting revisions 10, 11 and 12 where only 10 and 12 get written
                // leaves {11: path} here, so only the path for 11 is logged and emptied.
                foreach (var toDownload in filesToDownloadByRevId)
                {
                    mLog.WarnFormat(
                        "The revision {0} has not been found on repository {1}.",
                        toDownload.Key, repId);

                    TryCreateAnEmptyFile(toDownload.Value);
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the download, such as a failed buffer take or query, logs
                // every revision still left in the dictionary and creates no empty files.
                foreach (long key in filesToDownloadByRevId.Keys)
                {
                    mLog.WarnFormat(
                        "The revision {0} on repository {1} cannot be downloaded. Error: {2}",
                        key, repId, ex.Message);
                }
            }
        }

        /// <summary>
        /// Each round reads a packet for the current segment, decodes it into readBuffer and
        /// appends it to the file, stopping at the packet flagged as the last segment.
        /// FileMode.Create truncates any existing file at path first.
        /// </summary>
        static void DownloadBigFile(
            RepId repId, long revId, string path,
            byte[] readBuffer, byte[] compressionBuffer)
        {
            DataRequest request = BuildRequest(revId);

            List<DataRequest> requests = new List<DataRequest>(
                new DataRequest[] { request });

            using (FileStream ws = new FileStream(path, FileMode.Create))
            {
                // ReadFileData receives data by ref with Data preset to the pooled readBuffer, and
                // the same FileData is reused for every segment.
                PacketFileReader.FileData data = new PacketFileReader.FileData();
                data.Data = readBuffer;

                int size = 0;

                while (true)
                {
                    DataPacket packet = DataRetriever.ReadData(repId, requests);

                    // A missing packet, even after earlier segments were written, truncates the
                    // file to zero length and returns normally. No partial content remains, and
                    // the outer method does not log a second error.
                    if (packet == null)
                    {
                        mLog.WarnFormat(
                            "The revision {0} (segment {1}) has not been found on repository {2}",
                            revId, request.segment, repId);

                        ws.SetLength(0);
                        ws.Flush();

                        return;
                    }

                    // The reader is closed and the packet buffer released before writing, so only
                    // the decoded bytes held in data.Data and the size are used afterwards.
                    try
                    {
                        PacketFileReader reader = packet.GetReader();

                        try
                        {
                            size = reader.ReadFileData(ref data);
                        }
                        finally
                        {
                            reader.CloseRead();
                        }
                    }
                    finally
                    {
                        packet.ReleaseBuffer();
                    }

                    // size is the byte count read for this segment; a zero-size segment writes
                    // nothing but is still checked for bLastSegment.
                    WriteDataToFile(data.Data, size, (EnumCompressionType)data.compression,
                        compressionBuffer, ws);

                    if (data.bLastSegment)
                        break;

                    // Example: a revision stored in three segments reads segments 0, 1 and 2,
                    // stopping when segment 2 reports bLastSegment.
                    request.segment++;
                }
            }
        }

        /// <summary>
        /// Requests segment 0 of every revision in one query and hands the single resulting packet
        /// to the reader loop. When there is no packet at all it only logs, leaving every entry in
        /// the dictionary for the caller to empty.
        /// </summary>
        static void DownloadFiles(
            RepId repId, Dictionary<long, string> filesToDownloadByRevId,
            byte[] readBuffer, byte[] compressionBuffer)
        {
            List<DataRequest> requests = BuildRequestsToDownload(
                filesToDownloadByRevId.Keys);

            DataPacket packet = DataRetriever.ReadData(repId, requests);

            if (packet == null)
            {
                foreach (long revId in filesToDownloadByRevId.Keys)
                {
                    mLog.WarnFormat(
                        "The revision {0} has not been found on repository {1}.",
                        revId, repId);
                }

                return;
            }

            try
            {
                PacketFileReader reader = packet.GetReader();

                try
                {
                    DownloadFiles(
                        repId, filesToDownloadByRevId,
                        readBuffer, compressionBuffer,
                        reader);
                }
                finally
                {
                    reader.CloseRead();
                }
            }
            finally
            {
                packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Reads entries until the packet is exhausted, writing each to the path mapped from its
        /// objId and then removing that key. A failure on one entry is logged and the loop
        /// continues, so that entry stays in the dictionary. An objId absent from the dictionary
        /// throws KeyNotFoundException and is handled the same way. Only segment 0 was requested,
        /// so each file receives that one segment's content.
        /// </summary>
        static void DownloadFiles(RepId repId, Dictionary<long, string> filesToDownloadByRevId,
            byte[] readBuffer, byte[] compressionBuffer, PacketFileReader reader)
        {
            PacketFileReader.FileData data = new PacketFileReader.FileData();
            data.Data = readBuffer;

            while (!reader.Eof())
            {
                try
                {
                    int size = reader.ReadFileData(ref data);

                    string filePath = filesToDownloadByRevId[data.objId];

                    using (FileStream ws = new FileStream(filePath, FileMode.Create))
                    {
                        WriteDataToFile(data.Data, size, (EnumCompressionType)data.compression,
                            compressionBuffer, ws);
                    }

                    filesToDownloadByRevId.Remove(data.objId);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "The revision {0} on repository {1} cannot be donwloaded. Error:{2}",
                        data.objId, repId, ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds one segment-0 data request per revision id, in the collection's enumeration
        /// order.
        /// </summary>
        static List<DataRequest> BuildRequestsToDownload(ICollection<long> revIds)
        {
            List<DataRequest> requests = new List<DataRequest>(revIds.Count);
            foreach (var revId in revIds)
            {
                requests.Add(BuildRequest(revId));
            }

            return requests;
        }

        /// <summary>
        /// Every request starts at segment 0 with type enData; only DownloadBigFile advances the
        /// segment afterwards.
        /// </summary>
        static DataRequest BuildRequest(long revId)
        {
            DataRequest request = new DataRequest();
            request.objId = revId;
            request.type = EnumDataType.enData;
            request.segment = 0;

            return request;
        }

        /// <summary>
        /// Writes the first size bytes of data, decompressing through compressionBuffer for zlib.
        /// Size 0 returns before the compression check, so an unknown type with no data is
        /// accepted. Any other compression type throws NotSupportedException, which the callers
        /// turn into a logged failure.
        /// </summary>
        static void WriteDataToFile(
            byte[] data, int size,
            EnumCompressionType compression, byte[] compressionBuffer,
            Stream fileStream)
        {
            if (size == 0)
                return;

            switch (compression)
            {
                case EnumCompressionType.None:
                    fileStream.Write(data, 0, size);
                    break;
                case EnumCompressionType.ZLib:
                    WriteZlibData(data, size, compressionBuffer, fileStream);
                    break;
                default:
                    throw new NotSupportedException("Not supported compression type");
            }
        }

        static void WriteZlibData(
            byte[] data, int size,
            byte[] compressionBuffer,
            Stream stream)
        {
            // uncompressedSize starts as the buffer's capacity and Uncompress updates it to the
            // real output length. Output that does not fit yields a result other than Z_OK and
            // throws.
            int uncompressedSize = compressionBuffer.Length;

            ZLibError error = ZLib.Uncompress(
                compressionBuffer, ref uncompressedSize,
                data, size);

            if (error != ZLibError.Z_OK)
                throw new Exception(error.ToString());

            stream.Write(compressionBuffer, 0, uncompressedSize);
        }

        /// <summary>
        /// File.Create creates or truncates the file and Dispose closes the handle immediately.
        /// Failures are only logged at debug level because this already runs on an error path.
        /// </summary>
        static void TryCreateAnEmptyFile(string path)
        {
            try
            {
                File.Create(path).Dispose();
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Empty file {0} cannot be created. Error. {1}",
                    path, ex.Message);
            }
        }

        static class DataRetriever
        {
            /// <summary>
            /// Runs the blob query inside a transacted call and returns the filled packet, or null
            /// when nothing was written. The caller owns a returned packet and must call
            /// ReleaseBuffer; on the null and exception paths the packet is released here.
            /// </summary>
            internal static DataPacket ReadData(RepId repId, IList<DataRequest> requests)
            {
                DataPacketBuilder packetBuilder = new DataPacketBuilder(
                    null, null);

                try
                {
                    try
                    {
                        ExecuteTransactedCall.Execute(() =>
                            {
                                DataQueryFactory.
                                GetBlobQuery().ReadDataForObjects(
                                    repId, requests, packetBuilder);

                                return 0;
                            });
                    }
                    finally
                    {
                        // EndWrite runs even when the query throws, so the writer is finished
                        // before the packet is released in the catch below.
                        packetBuilder.GetWriter().EndWrite();
                    }

                    if (packetBuilder.GetWriter().IsEmpty())
                    {
                        packetBuilder.Packet.ReleaseBuffer();
                        return null;
                    }

                    return packetBuilder.Packet;
                }
                catch (Exception)
                {
                    packetBuilder.Packet.ReleaseBuffer();
                    throw;
                }
            }
        }

        static ILog mLog = LogManager.GetLogger("git");

        const int MB = 1024 * 1024;
    }
}
