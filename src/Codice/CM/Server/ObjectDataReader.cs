/*
 * Reads stored data chunks for revisions into a DataPacket. It tries the blob store first, then
 * external storage files for chunks still missing. Requests pair revision ids, types and segments
 * by index. The DataPacketBuilder collects the written chunks and tracks the requests not yet
 * satisfied. Each missing chunk is retried through an external-data header, whose bytes name a
 * file to look for in the locations listed in externaldata.conf under the server path. Requests
 * left unresolved after both passes are logged as warnings and returned by GetAllObjectsData.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal static class ObjectDataReader
    {
        static readonly ILog mLog = LogManager.GetLogger("ObjectDataReader");

        /// <summary>
        /// Packet stays null when nothing was written. Unsolved lists the requests that neither
        /// pass satisfied.
        /// </summary>
        internal class ReaderResult
        {
            internal DataPacket Packet;
            internal List<DataRequest> Unsolved;
        }

        /// <summary>
        /// This overload passes no decryptor and no encryptor.
        /// </summary>
        internal static DataPacket GetAvailableObjectsData(RepId repId,
            long[] revIds,
            EnumDataType[] types, ulong[] segments)
        {
            return GetAvailableObjectsData(
                repId, revIds, types, segments, null, null);
        }

        /// <summary>
        /// The writer is ended even when reading throws, and this happens before the result is
        /// inspected. If the writer is empty, the packet buffer is released and only Unsolved is
        /// returned, with Packet null. On any exception the buffer is released and the exception is
        /// rethrown.
        /// </summary>
        internal static ReaderResult GetAllObjectsData(RepId repId,
            long[] revIds,
            EnumDataType[] types, ulong[] segments,
            IDataPacketDecryptor decryptor, IDataPacketEncryptor encryptor)
        {
            IList<DataRequest> request = BuildRequest(revIds, types, segments);

            DataPacketBuilder packetBuilder = new DataPacketBuilder(
                decryptor, encryptor);

            try
            {
                ReaderResult result = new ReaderResult();

                try
                {
                    ReadFiles(repId, request, packetBuilder);
                }
                finally
                {
                    packetBuilder.GetWriter().EndWrite();
                }

                result.Unsolved = packetBuilder.Unsolved;

                if (packetBuilder.GetWriter().IsEmpty())
                {
                    packetBuilder.Packet.ReleaseBuffer();

                    return result;
                }

                result.Packet = packetBuilder.Packet;

                return result;
            }
            catch (System.Exception)
            {
                packetBuilder.Packet.ReleaseBuffer();
                throw;
            }
        }

        /// <summary>
        /// Drops the unsolved list and returns null when no data was written.
        /// </summary>
        internal static DataPacket GetAvailableObjectsData(RepId repId,
            long[] revIds,
            EnumDataType[] types, ulong[] segments,
            IDataPacketDecryptor decryptor, IDataPacketEncryptor encryptor)
        {
            ReaderResult result = GetAllObjectsData(
                repId, revIds, types, segments, decryptor, encryptor);

            return result.Packet;
        }

        /// <summary>
        /// An empty request returns before any store access.
        /// </summary>
        static void ReadFiles(
            RepId repId,
            IList<DataRequest> request,
            DataPacketBuilder packetBuilder)
        {
            if (request.Count == 0)
                return;

            int starTick = System.Environment.TickCount;

            DataQueryFactory.GetBlobQuery().ReadDataForObjects(repId, request, packetBuilder);

            Server.PerfCounters.BlobPerformance.Counter.LogReadTime(starTick);

            if (packetBuilder.Unsolved.Count == 0)
                return;

            ReadExternalData(repId, packetBuilder);

            if (packetBuilder.Unsolved.Count == 0)
                return;

            // The per-request warnings are only built when warning logging is enabled.
            if (!mLog.IsWarnEnabled())
                return;

            foreach (DataRequest item in packetBuilder.Unsolved)
            {
                mLog.WarnFormat("The data request objId:{0} segment:{1} cannot be found.",
                    item.objId, item.segment);
            }
        }

        /// <summary>
        /// types and segments must be at least as long as revIds.
        /// </summary>
        static IList<DataRequest> BuildRequest(long[] revIds,
            EnumDataType[] types, ulong[] segments)
        {
            List<DataRequest> request = new List<DataRequest>();

            for (int i = 0; i < revIds.Length; i++)
            {
                DataRequest dataEntry = new DataRequest();
                dataEntry.objId = revIds[i];
                dataEntry.type = types[i];
                dataEntry.segment = segments[i];
                request.Add(dataEntry);
            }

            return request;
        }

        /// <summary>
        /// Rebuilds every unsolved request as an enExternal request for the same object and
        /// segment, so the blob query returns each chunk's external-data header.
        /// </summary>
        static void ReadExternalData(
            RepId repId,
            DataPacketBuilder packetBuilder)
        {
            IList<DataRequest> externalRequest = new List<DataRequest>();

            // This enumeration finishes before DeleteUnsolved changes the unsolved list in the
            // loop below.
            foreach (DataRequest chunk in packetBuilder.Unsolved)
            {
                DataRequest entry = new DataRequest();
                entry.objId = chunk.objId;
                entry.segment = chunk.segment;
                entry.type = EnumDataType.enExternal;
                externalRequest.Add(entry);
            }

            int starTick = System.Environment.TickCount;

            IList<ObjectDataInfo> externalChunkDatas =
                DataQueryFactory.GetBlobQuery().GetDataForObjects(repId,
                    externalRequest);

            // Returning here skips both loading externaldata.conf and logging read time.
            if (externalChunkDatas.Count == 0)
                return;

            List<string> externalDataLocations =
                ExternalDataConfiguration.GetExternalDataLocations(
                    Path.Combine(ServerPath.Get(), "externaldata.conf"));

            Server.PerfCounters.BlobPerformance.Counter.LogReadTime(starTick);

            // Each header is matched by position: headers[i] pairs with externalRequest[i].
            for (int i = 0; i < externalChunkDatas.Count; i++)
            {
                ObjectDataInfo header = externalChunkDatas[i];

                // An absent or empty header leaves its request unsolved.
                if (header == null ||
                    header.Data == null ||
                    header.Data.Length == 0)
                    continue;

                DataRequest req = externalRequest[i];
                // Removes an unsolved entry for this object id. Null means none remains, so the
                // header is skipped.
                DataRequest unsolved = packetBuilder.DeleteUnsolved(
                    req.objId);

                if (unsolved == null)
                    continue;

                PacketFileReader.FileData chunkData = ReadExternalData(
                    req.segment, header.Data, externalDataLocations);

                // The file's chunk is written only when its object id matches the request.
                // Otherwise the header's own bytes, compression type and last-segment flag are
                // written. That includes the empty FileData returned when no file is found or the
                // read fails.
                if (chunkData.objId == req.objId)
                {
                    packetBuilder.GetWriter().WriteData(unsolved.objId,
                        chunkData.compression,
                        unsolved.segment,
                        chunkData.bLastSegment,
                        chunkData.Data);
                }
                else
                {
                    packetBuilder.GetWriter().WriteData(unsolved.objId,
                        (short)header.CompressionType,
                        unsolved.segment,
                        header.bLastSegment,
                        header.Data);
                }
            }
        }

        /// <summary>
        /// Returns an empty FileData when there are no locations, when no location holds the
        /// segment's file, or when reading throws. Once a reader has been opened, it is closed in
        /// every case.
        /// </summary>
        static PacketFileReader.FileData ReadExternalData(
            ulong segment, byte[] externalDataBytes, List<string> externalDataLocations)
        {
            if (externalDataLocations.Count == 0)
                return new PacketFileReader.FileData();

            ExternalDataInfo eInfo = ExternalDataInfo.FromByteArray(
                externalDataBytes);

            string fullname = FindExternalDataLocation(
                eInfo.GetFileName(segment), externalDataLocations);

            if (fullname == null)
                return new PacketFileReader.FileData();

            ExternalStorageDataReader reader = null;

            try
            {
                reader = new ExternalStorageDataReader(fullname);
                PacketFileReader.FileData ret = reader.Read(eInfo.Volume);

                mLog.InfoFormat("External data segment read {0}", fullname);

                return ret;
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged, not the stack.
                mLog.ErrorFormat("Error trying to read external data {0}",
                    ex.Message);

                return new PacketFileReader.FileData();
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// Locations are tried in list order and the first one holding the file wins. Null means no
        /// location holds it.
        /// </summary>
        static string FindExternalDataLocation(string fileName,
          List<string> externalDataLocations)
        {
            foreach (string location in externalDataLocations)
            {
                string fullname = Path.Combine(location, fileName);

                if (System.IO.File.Exists(fullname))
                    return fullname;
            }

            return null;
        }
    }
}
