/*
 * Serves proxy data requests. GetObjectsData first checks that the repository's server may be
 * proxied, then pairs revision ids with segments and passes the requests to a Proxy built over the
 * data path and LRU. The Proxy calls back into DownloadDataFromServer for data it needs from the
 * origin. That callback fetches a packet from cloud blob storage or from the server's ItemHandler,
 * writes each record to the cache folder and records it in the LRU. Results come back through a
 * ProxySavePackageResult into a DataPacketBuilder, whose packet is returned, or released when
 * empty or on error. License answers are remembered per server name under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Merge;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe.Server;

namespace Codice.CM.PlasticCacheServer
{
    public class CacheHandler : MarshalByRefObject, ICacheHandler
    {
        public CacheHandler(
            string dataPath,
            ProxyLeastRecentlyUsed lru)
        {
            mProxy = Proxy.Build(dataPath, lru);
        }

        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it is not collected
        /// while the service stays registered.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        DataPacket ICacheHandler.GetObjectsData(
            RepositoryInfo repInfo,
            LongArray revIds,
            EnumDataType[] types,
            ULongArray segments)
        {
            // A repository with no name or no server yields no data rather than an error.
            if (string.IsNullOrEmpty(repInfo.Name) || string.IsNullOrEmpty(repInfo.Server))
                return null;

            // A refused server, including one whose license could not be read, aborts the whole
            // call with an exception that reaches the remote caller.
            if (!mLicensedServers.IsLicensedServer(repInfo.Server))
            {
                string error = string.Format(
                    "Server {0} can't be connected by a Proxy because it doesn't have an Enterprise Edition license",
                    repInfo.Server);

                mLog.Error(error);

                throw new Exception(error);
            }

            // Pairs revIds[i] with segments[i].
            List<DataObjIdPlusSegment> requests = BuildRequests(revIds.Data, segments.Data);

            DataPacketBuilder response = new DataPacketBuilder();
            try
            {
                // Data the Proxy serves is appended to the builder through this adapter while
                // ReadData runs.
                Proxy.ISaveResult savePackageResult = new ProxySavePackageResult(response);

                mProxy.ReadData(repInfo.Server, repInfo.Id, requests, mDownloadDataFromServer, savePackageResult);
                // Writing is closed before the emptiness check and before the packet leaves this
                // method.
                response.GetWriter().EndWrite();

                // When nothing was found or downloaded, the buffer is given back and null is
                // returned instead of an empty packet.
                if (response.GetWriter().IsEmpty())
                {
                    response.Packet.ReleaseBuffer();
                    return null;
                }
                
                return response.Packet;
            }
            catch
            {
                // The buffer is released on any failure so no abandoned packet keeps it, then the
                // original exception propagates.
                response.Packet.ReleaseBuffer();
                throw;
            }
        }

        /// <summary>
        /// Precondition: segments holds at least as many entries as revIds, otherwise the indexer
        /// throws IndexOutOfRangeException; extra segments are ignored. Example: revIds {7, 9} with
        /// segments {0, 2} give requests (7,0) and (9,2).
        /// </summary>
        static List<DataObjIdPlusSegment> BuildRequests(long[] revIds, ulong[] segments)
        {
            List<DataObjIdPlusSegment> list = new List<DataObjIdPlusSegment>(revIds.Length);
            for (int i = 0; i < revIds.Length; i++)
            {
                list.Add(new DataObjIdPlusSegment(revIds[i], segments[i]));
            }
            return list;
        }

        readonly Proxy mProxy;

        /// <summary>
        /// One downloader instance is shared by every ReadData call; it holds no state and all its
        /// helpers are static.
        /// </summary>
        readonly Proxy.IDownloadDataFromServer mDownloadDataFromServer = new DownloadDataFromServer();

        private class DownloadDataFromServer : Proxy.IDownloadDataFromServer
        {
            /// <summary>
            /// Fetches the given requests from the origin server and caches them on disk. Returns
            /// the packet size and the requests the origin delivered nothing for.
            /// </summary>
            Proxy.DownloadResult Proxy.IDownloadDataFromServer.DownloadAndCache(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> request,
                string repoDataPath,
                ProxyLeastRecentlyUsed lru)
            {
                // An empty list returns an empty result without contacting the server.
                if (request.Count == 0)
                    return new Proxy.DownloadResult();

                long[] revIds;
                EnumDataType[] types;
                ulong[] segments;
                FromRequest(request, out revIds, out segments, out types);

                LogServerRequests(server, repId, request);

                DataPacket packet;
                // The server string decides the route: cloud servers are read from blob storage,
                // all others through their ItemHandler.
                if (ServiceLocator.GetBuildPlasticServer().FromString(server).IsCloud)
                    packet = DownloadFromCloud(server, repId, revIds, segments);
                else
                    packet = DownloadFromServer(server, repId, revIds, segments, types);

                // A null packet means nothing arrived, so an empty result is returned with nothing
                // written to disk.
                if (packet == null)
                {
                    mLog.Debug(
                        "\tNo data was returned by server.");
                    return new Proxy.DownloadResult();
                }

                // it may come in parts so we disable fail.
                packet.DisableFailOnNotDecryptedData();

                try
                {
                    List<DataObjIdPlusSegment> downloadedRequests =
                        WritePacketToCache(
                            server, repId, packet, repoDataPath, lru);

                    // Each request not among the written ids is reported as missing. Example:
                    // requests A, B, C with a packet holding only A and C give
                    // RequestsThatReturnedNoData = {B}.
                    return new Proxy.DownloadResult()
                        {
                            Size = packet.GetSize(),
                            RequestsThatReturnedNoData = request.Where(req => !downloadedRequests.Contains(req))
                                .ToList()
                        };
                }
                finally
                {
                    // The packet buffer is released after writing whether or not the write
                    // succeeded.
                    if (packet != null)
                        packet.ReleaseBuffer();
                }
            }

            static DataPacket DownloadFromCloud(
                string server,
                RepId repId,
                long[] revIds,
                ulong[] segments)
            {
                // The server's InfoHandler supplies the read-mode storage access configuration for
                // the repository, and it is also handed to the downloader.
                IInfoHandler infoHandler = (IInfoHandler)ServiceLocator.GetServiceLocallyOrRemotely(
                    server, typeof(IInfoHandler), "InfoHandler",
                    null);

                CloudStorageSasConfiguration sasConfiguration =
                    infoHandler.GetCloudStorageSasConfiguration(repId, CloudStorageAccessModes.Read);

                Common.Blobs.BlobHandler blobHandler =
                    Common.Blobs.BlobHandler.Build(
                    repId, sasConfiguration);

                CloudDataPacketDownloader downloader =
                    new CloudDataPacketDownloader(
                    repId, blobHandler, null, infoHandler,
                    20);

                return downloader.GetObjectsDataForProxy(revIds, segments);
            }

            static DataPacket DownloadFromServer(
                string server,
                RepId repId,
                long[] revIds,
                ulong[] segments,
                EnumDataType[] types)
            {
                IItemHandler itemHandler = (IItemHandler)ServiceLocator.GetServiceLocallyOrRemotely(
                    server, typeof(IItemHandler), "ItemHandler",
                    null);

                // The plain arrays are wrapped in the array types the ItemHandler call takes, each
                // prepared with InitializeForAgregation before sending.
                LongArray revidsConverted = new LongArray(revIds);

                revidsConverted.InitializeForAgregation();

                ULongArray segmentsConverted = new ULongArray(segments);
                segmentsConverted.InitializeForAgregation();

                return itemHandler.GetObjectsData(
                    repId, revidsConverted, types, segmentsConverted);
            }

            /// <summary>
            /// Splits the requests into three parallel arrays of equal length; every type is set to
            /// enData.
            /// </summary>
            static void FromRequest(
                List<DataObjIdPlusSegment> request,
                out long[] revIds,
                out ulong[] segments,
                out EnumDataType[] types)
            {
                revIds = new long[request.Count];
                types = new EnumDataType[request.Count];
                segments = new ulong[request.Count];

                for (int i = 0; i < request.Count; i++)
                {
                    revIds[i] = request[i].ObjId;
                    types[i] = EnumDataType.enData;
                    segments[i] = request[i].Segment;
                }
            }

            static void LogServerRequests(
                string server,
                RepId repId,
                List<DataObjIdPlusSegment> request)
            {
                foreach (DataObjIdPlusSegment req in request)
                {
                    mLog.DebugFormat("\t\trevid:{0}-{1}@{2}@{3} downloading",
                        req.ObjId, req.Segment, repId, server);
                }
            }

            /// <summary>
            /// Reads the packet record by record and writes each one with CacheFile.Write under
            /// repoDataPath. Each record is marked used in the LRU with the current UTC time and
            /// its byte length, so later cleaning can account for its size. Returns the (objId,
            /// segment) pairs actually written.
            /// </summary>
            static List<DataObjIdPlusSegment> WritePacketToCache(
                string server,
                RepId repId,
                DataPacket packet,
                string repoDataPath,
                ProxyLeastRecentlyUsed lru)
            {
                List<DataObjIdPlusSegment> writtenIds = new List<DataObjIdPlusSegment>();

                int before = Environment.TickCount;

                // The repository folder is created on first use.
                if (!Directory.Exists(repoDataPath))
                    Directory.CreateDirectory(repoDataPath);

                PacketFileReader reader = packet.GetReader();
                try
                {
                    int written = 0;
                    while (!reader.Eof())
                    {
                        PacketFileReader.FileData data = reader.ReadFileData();

                        CacheFile.Write(
                            repoDataPath, data.objId, data.compression, data.segment, data.bLastSegment,
                            data.Data, data.Data.Length);

                        lru.Use(
                            server,
                            repId,
                            data.objId,
                            data.segment,
                            DateTime.UtcNow,
                            (ulong)data.Data.Length);

                        writtenIds.Add(new DataObjIdPlusSegment(data.objId, data.segment));
                        written++;
                    }

                    // Size is logged in megabytes: a 5,242,880-byte packet prints 5.00 Mb.
                    mLog.DebugFormat("\t\tWritten {0} objects to disk {1} ms. {2:f2} Mb",
                        written,
                        Environment.TickCount - before,
                        packet.GetSize() / (float)1048576);

                    return writtenIds;
                }
                finally
                {
                    // The reader is closed even if a write throws; the exception then propagates
                    // to DownloadAndCache.
                    reader.CloseRead();
                }
            }
        }

        /// <summary>
        /// Remembers, per server name, whether that server may be proxied. Every check runs under
        /// mLock, including the remote license query, so concurrent first checks of a server query
        /// it only once.
        /// </summary>
        class LicensedServers
        {
            internal bool IsLicensedServer(string server)
            {
                // Cloud servers are ok to connect to the proxy
                if (ServiceLocator.GetBuildPlasticServer().FromString(server).IsCloud)
                    return true;

                lock (mLock)
                {
                    if (mLicensedServers.ContainsKey(server))
                        return mLicensedServers[server];

                    try
                    {
                        IInfoHandler infoHandler = (IInfoHandler)ServiceLocator.GetServiceLocallyOrRemotely(
                            server, typeof(IInfoHandler), "InfoHandler",
                            null);

                        // A missing InfoHandler or any exception returns false without remembering
                        // it, so the next call asks again; a null license, by contrast, is
                        // remembered as false.
                        if (infoHandler == null)
                            return false;

                        LicenseData licData = infoHandler.GetLicenseData();
                        if (licData == null)
                        {
                            mLog.DebugFormat(
                                "\tServer [{0}] didn't return a valid license info." +
                                "Data from that server won't be cached.", server);
                            mLicensedServers[server] = false;
                            return false;
                        }

                        // Only a Team edition license is refused; any other edition is remembered
                        // as allowed.
                        mLicensedServers[server] = !IsLimitedLicense(licData);

                        return mLicensedServers[server];
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("\tAn error occurred trying to retrieve " +
                                         "the license type of server [{0}] : {1}",
                            server, ex.Message);
                        return false;
                    }
                }
            }

            static bool IsLimitedLicense(LicenseData licData)
            {
                return LicenseEditionTypes.IsTeamEdition(licData);
            }

            object mLock = new object();
            Dictionary<string, bool> mLicensedServers = new Dictionary<string, bool>();
        }

        readonly LicensedServers mLicensedServers = new LicensedServers();

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
