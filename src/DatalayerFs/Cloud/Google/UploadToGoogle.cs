/*
 * Uploads cached files to a Google Cloud Storage bucket in parallel and reports which requests
 * succeeded and which failed. TryUpload starts one UploadAsync task per request, blocks until all
 * finish, then sorts the requests by each task's boolean result. Every upload first waits on the
 * semaphore passed to the constructor, so its count caps how many uploads run at once, shared with
 * any other holder of that semaphore. Each upload reads two flags from a fixed-layout header in
 * the cached file, sends the bytes after the header as the object body, then writes the flags into
 * the object's metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Codice.LogWrapper;
using Google.Cloud.Storage.V1;
using static DatalayerFs.Cloud.UploadWriteCacheToCloud;

namespace DatalayerFs.Cloud.Google
{
    internal class UploadToGoogle : IUploadToCloud
    {
        public UploadToGoogle(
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

        UploadWriteCacheToCloud.UploadResult IUploadToCloud.TryUpload(
            List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            Task<bool>[] tasks = new Task<bool>[requests.Count];

            for (int i = 0; i < requests.Count; i++)
            {
                tasks[i] = UploadAsync(
                    requests[i],
                    mServerId,
                    mBucketName,
                    mThrottle,
                    mClient);
            }

            // This blocks the calling thread. UploadAsync catches its own exceptions, so its tasks
            // finish with a true or false result.
            Task.WaitAll(tasks);

            List<UploadRequest> failedRequests = new List<UploadWriteCacheToCloud.UploadRequest>();
            List<UploadRequest> succeedRequests = new List<UploadRequest>(requests.Count);

            for (int i = 0; i < requests.Count; i++)
            {
                // tasks[i] was started from requests[i], so the same index pairs each result with
                // its request.
                if (tasks[i].Result)
                    succeedRequests.Add(requests[i]);
                else
                    failedRequests.Add(requests[i]);
            }

            return new UploadResult(succeedRequests, failedRequests);
        }

        static async Task<bool> UploadAsync(
            UploadRequest uploadRequest,
            string serverId,
            string bucketName,
            SemaphoreSlim throttle,
            StorageClient client)
        {
            // Set before the try so the error log in the catch has a value even when building the
            // key throws.
            string storageObjectKey = string.Empty;

            // The wait sits outside the try, so the finally releases only a slot that was actually
            // acquired.
            await throttle.WaitAsync();

            try
            {
                storageObjectKey =
                    GoogleBlobKey.GetFullKey(
                        serverId,
                        uploadRequest.OrgId,
                        uploadRequest.RepId,
                        uploadRequest.RevId,
                        uploadRequest.Segment);

                FileStream fileStream = new FileStream(
                    uploadRequest.CachedFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                short compression;
                bool isLast;

                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // Header layout: compression is an Int16 at byte 10 (position becomes 12).
                    // Skipping 8 bytes reaches byte 20, where isLast is read (position becomes
                    // 21). Skipping 4 more leaves the position at 25.
                    fileStream.Position = 10;
                    compression = reader.ReadInt16();
                    fileStream.Seek(8, SeekOrigin.Current);
                    isLast = reader.ReadBoolean();
                    fileStream.Seek(4, SeekOrigin.Current);

                    // The wrapper is given the position just past the header, which is 25.
                    using (InitialOffsetStream initialOffsetStream =
                        InitialOffsetStream.Build(
                            fileStream,
                            fileStream.Position))
                    {
                        await client.UploadObjectAsync(
                            bucketName, storageObjectKey, "application/octet-stream", initialOffsetStream);
                    }
                }

                // Metadata is set in a second request after the upload. If this call throws, the
                // catch still runs, and the request is reported as failed unless the cached file
                // is gone.
                await client.PatchObjectAsync(new global::Google.Apis.Storage.v1.Data.Object
                {
                    Bucket = bucketName,
                    Name = storageObjectKey,
                    Metadata = new Dictionary<string, string>
                    {
                        {"compression", BlobMetadata.GetMetadataValueFromCompression(compression)},
                        {"islast", BlobMetadata.GetMetadataValueFromIsLast(isLast)}
                    },
                });

                return true;
            }
            catch (Exception ex)
            {
                // If the cached file no longer exists, the error is logged at debug level only and
                // the request is reported as succeeded.
                if (!File.Exists(uploadRequest.CachedFilePath))
                {
                    mLog.DebugFormat("Cached file '{0}' cannot be upload because it no longer exists.",
                        uploadRequest.CachedFilePath);
                    return true;
                }

                mLog.ErrorFormat("Unable to upload '{0}' to '{1}': {2}",
                    uploadRequest.CachedFilePath,
                    storageObjectKey,
                    ex.Message);
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly string mBucketName;
        readonly StorageClient mClient;
        readonly SemaphoreSlim mThrottle;
    }
}
