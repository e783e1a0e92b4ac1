/*
 * Downloads a batch of blob segments from a Google Cloud Storage bucket into a local read cache,
 * writing one file per segment. Download starts one async task per request and then blocks until
 * all of them finish. Each task waits on the shared semaphore, which caps how many downloads run
 * at once. It reads the object's metadata, writes a fixed header followed by the object bytes to
 * the cache file, and records the entry in the LRU. A missing object returns -1, which lands in
 * the no-data list, while the other sizes are summed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Google;
using Google.Cloud.Storage.V1;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;

using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Google
{
    class DownloadFromGoogle : CloudBlobQuery.IDownloadFromCloud
    {
        public DownloadFromGoogle(
            string serverId,
            string bucketName,
            SemaphoreSlim throttle,
            StorageClient client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mClient = client;
            mThrottle = throttle;
        }

        DownloadResult CloudBlobQuery.IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru)
        {
            string repositoryPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId);
            string orgFolder = OrganizationFolder.Get(orgId);
            Task<int>[] tasks = new Task<int>[requests.Count];

            for (int i = 0; i < requests.Count; i++)
            {
                string blobKey = GetBlobKey(orgId, requests[i], repositoryPrefix);

                tasks[i] = DownloadBlobAsync(
                    orgFolder,
                    repId,
                    requests[i],
                    readCacheRepoPath,
                    blobKey,
                    mBucketName,
                    readCachelru,
                    mThrottle,
                    mClient);
            }

            // WaitAll blocks the calling thread. If any task faulted with an error other than a
            // 404, it throws an AggregateException and no result is returned.
            Task.WaitAll(tasks);

            DownloadResult result = new DownloadResult();
            for (int i = 0; i < requests.Count; i++)
            {
                // Example: task results 10, -1 and 0 give Size 10 and one entry in
                // RequestsThatReturnedNoData. A zero-length object still counts as found.
                int sz = tasks[i].Result;
                if (sz == -1)
                {
                    result.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                result.Size += sz;
            }

            return result;
        }

        async static Task<int> DownloadBlobAsync(
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment request,
            string readCacheRepoPath,
            string blobKey,
            string bucketName,
            ProxyLeastRecentlyUsed readCachelru,
            SemaphoreSlim throttle,
            StorageClient client)
        {
            // The slot is acquired before the try, so the finally releases only a slot that was
            // actually taken.
            await throttle.WaitAsync();

            try
            {
                string fullPath = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepoPath, request.ObjId, request.Segment);

                int objectSize = 0;

                try
                {
                    Int16 blobCompression = 0;
                    bool isLast = false;
                    global::Google.Apis.Storage.v1.Data.Object obj = null;

                    try
                    {
                        // A 404 here is logged, rethrown and caught by the outer
                        // GoogleApiException handler before any cache file is created.
                        obj = await client.GetObjectAsync(bucketName, blobKey);

                        blobCompression = BlobMetadata.GetCompressioFromMetadataValue(
                            obj.Metadata["compression"]);

                        isLast = BlobMetadata.GetIsLastFromMetadataValue(
                            obj.Metadata["islast"]);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("Error getting metadata of {0}:{1} - {2}", bucketName, blobKey, ex.Message);
                        mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                        throw;
                    }

                    // FileMode.Create truncates any existing cache file for this segment.
                    using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
                    {
                        using (PlasticBinaryWriter writer = new PlasticBinaryWriter(fs))
                        {
                            // These fixed fields sum to 25 bytes if the bool takes one byte. That
                            // matches the 25 added to objectSize in the LRU entry below.
                            writer.WriteInt16(1);
                            writer.WriteInt64(request.ObjId);
                            writer.WriteInt16(blobCompression);
                            writer.WriteUInt64(request.Segment);
                            writer.WriteBool(isLast);
                            objectSize = (int)obj.Size.Value;
                            writer.WriteInt32(objectSize);
                            // The flush puts the header in the file ahead of the body, which
                            // DownloadObjectAsync writes through the same stream.
                            writer.Flush();
                        }

                        // For a zero-length object the body download is skipped, so the file holds
                        // only the header.
                        if (objectSize > 0)
                            await client.DownloadObjectAsync(bucketName, blobKey, fs);
                    }

                    // The LRU entry is recorded only after the file is fully written.
                    readCachelru.Use(orgFolder, repId, request.ObjId, request.Segment,
                        DateTime.UtcNow,
                        (ulong)objectSize + 25);
                }
                catch (GoogleApiException ex)
                {
                    // Only a 404 means the segment is absent. Any other API error propagates and
                    // makes WaitAll in Download throw.
                    if (ex.Error.Code != 404)
                        throw;

                    mLog.DebugFormat(
                        "The segment {0} of revision {1} at repository {2} doesn't exist.",
                        request.Segment, request.ObjId, repId);
                    return -1;
                }

                return objectSize;
            }
            finally
            {
                throttle.Release();
            }
        }

        static string GetBlobKey(uint orgId, DataObjIdPlusSegment request, string blobsPrefix)
        {
            long translatedBlobKey;
            // For some organization and object pairs, the key is a translated number under a
            // separate prefix, ignoring the segment and the repository prefix.
            if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(orgId, request.ObjId, out translatedBlobKey))
                return "50kuserstest/blobs/" + translatedBlobKey.ToString();

            return blobsPrefix + GoogleBlobKey.GetBlobName(request.ObjId, request.Segment);
        }

        readonly string mServerId;
        readonly string mBucketName;
        readonly StorageClient mClient;

        readonly SemaphoreSlim mThrottle;

        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
