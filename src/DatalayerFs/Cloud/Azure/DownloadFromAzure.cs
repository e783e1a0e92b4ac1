/*
 * Fetches revision segments from an organization's Azure container into a local read cache.
 * Download starts one DownloadBlobAsync per request, all sharing the SemaphoreSlim given at
 * construction to cap concurrent transfers, and then blocks until all of them finish. Each task
 * writes a cache file holding a header built from the blob's compression and is-last metadata,
 * followed by the blob content, and then records the entry in the LRU. A task returns -1 when the
 * segment does not exist, and Download adds that request to RequestsThatReturnedNoData; other
 * sizes are summed into the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.LogWrapper;

using static DatalayerFs.Cloud.CloudBlobQuery;

namespace DatalayerFs.Cloud.Azure
{
    internal class DownloadFromAzure : IDownloadFromCloud
    {
        internal DownloadFromAzure(
            string serverId,
            SemaphoreSlim throttle,
            BlobServiceClient client)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = client;
        }

        DownloadResult IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru)
        {
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);

            string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);
            string orgF = OrganizationFolder.Get(orgId);
            Task<int>[] tasks = new Task<int>[requests.Count];
            for (int i = 0; i < requests.Count; i++)
            {
                tasks[i] = DownloadBlobAsync(
                    orgF,
                    repId,
                    requests[i],
                    readCacheRepoPath,
                    repBlobsPrefix,
                    readCachelru,
                    mThrottle,
                    containerClient);
            }

            // Task.WaitAll throws an AggregateException if any task failed with an error other
            // than a missing blob or range, so no partial result is returned then.
            Task.WaitAll(tasks);

            DownloadResult result = new DownloadResult();

            for (int i = 0; i < requests.Count; ++i)
            {
                // Results are read by index, so each size lines up with requests[i].
                int size = tasks[i].Result;

                if (size == -1)
                {
                    result.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                result.Size += size;
            }

            return result;
        }

        static async Task<int> DownloadBlobAsync(
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment request,
            string readCacheRepoPath,
            string blobsPrefix,
            ProxyLeastRecentlyUsed readCachelru,
            SemaphoreSlim throttle,
            BlobContainerClient containerClient)
        {
            await throttle.WaitAsync();

            try
            {
                BlobClient blobClient = containerClient.GetBlobClient(
                    AzureBlobKey.GetFullName(blobsPrefix, request.ObjId, request.Segment));

                string destinationPath = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepoPath, request.ObjId, request.Segment);
                int segmentSize = 0;

                // If the blob is missing, DownloadAsync throws before the destination file is
                // opened, so a not-found segment leaves no cache file behind.
                using (BlobDownloadInfo download = await blobClient.DownloadAsync())
                {
                    // Both metadata keys must be present on the blob; otherwise the dictionary
                    // indexer throws KeyNotFoundException, which is not caught here.
                    short compressionAlg =
                        BlobMetadata.GetCompressioFromMetadataValue(download.Details.Metadata["compression"]);
                    bool isLast = BlobMetadata.GetIsLastFromMetadataValue(download.Details.Metadata["islast"]);

                    using (Stream fileStream =
                        new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                    {
                        PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);
                        try
                        {
                            // The header holds version 1, object id, compression algorithm,
                            // segment number, is-last flag and content length, in that order.
                            // Reordering these writes changes the cache file format.
                            writer.WriteInt16(1);
                            writer.WriteInt64(request.ObjId);
                            writer.WriteInt16(compressionAlg);
                            writer.WriteUInt64(request.Segment);
                            writer.WriteBool(isLast);
                            segmentSize = (int)download.ContentLength;
                            writer.WriteInt32(segmentSize);
                            writer.Flush();
                        }
                        finally
                        {
                            // Closing the writer would also close fileStream; the content copy
                            // below depends on the stream still being open.
                            writer.Flush();
                        }

                        // A zero-length segment gets only the header, and no copy is attempted.
                        if (segmentSize > 0)
                        {
                            await download.Content.CopyToAsync(fileStream);
                        }
                    }
                }

                // The size recorded is content plus 25, which matches the header above if its
                // fields take 2, 8, 2, 8, 1 and 4 bytes.
                readCachelru.Use(
                    orgFolder,
                    repId,
                    request.ObjId,
                    request.Segment,
                    DateTime.UtcNow,
                    (ulong)segmentSize + 25);

                return segmentSize;
            }
            catch (RequestFailedException ex)
            {
                // Both codes mean the requested segment has nothing to return. They yield -1
                // instead of failing the whole batch, and any other service error is rethrown.
                if (ex.ErrorCode == "BlobNotFound" ||
                    ex.ErrorCode == "InvalidRange")
                {
                    mLog.DebugFormat("The segment {0} of revision {1} at repostiory {2} doesn't exist.",
                        request.Segment, request.ObjId, repId);
                    return -1;
                }

                throw;
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Shared by all instances and used only for the debug message about missing segments.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly SemaphoreSlim mThrottle;
        readonly BlobServiceClient mClient;
    }
}
