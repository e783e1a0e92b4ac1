/*
 * Uploads cached blob files to S3 as objects keyed by server, organization, repository, revision
 * and segment. TryUpload starts one UploadAsync per request, with the shared semaphore bounding
 * how many run at once, waits for all of them and sorts the requests into two lists by each task's
 * boolean. UploadAsync reads compression and last-segment flags from a fixed header in the cached
 * file, stores them as object metadata and sends the rest of the file as the body. Errors inside
 * an upload are caught and logged, so each task ends with a boolean instead of faulting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.LogWrapper;

using static DatalayerFs.Cloud.UploadWriteCacheToCloud;

namespace DatalayerFs.Cloud.S3
{
    internal class UploadToS3 : UploadWriteCacheToCloud.IUploadToCloud
    {
        internal UploadToS3(
            string serverId,
            string bucketName,
            SemaphoreSlim throttle,
            AmazonS3Client s3Client)
        {
            mServerId = serverId;
            mClient = s3Client;
            mThrottle = throttle;
            mBucketName = bucketName;
        }

        /// <summary>
        /// Requests and tasks share indexes, which is how each result is paired with its request
        /// below.
        /// </summary>
        UploadResult UploadWriteCacheToCloud.IUploadToCloud
            .TryUpload(List<UploadRequest> requests)
        {
            Task<bool>[] tasks = new Task<bool>[requests.Count];

            for (int i = 0; i < requests.Count; ++i)
                tasks[i] = UploadAsync(
                    requests[i],
                    mServerId,
                    mBucketName,
                    mThrottle,
                    mClient);

            Task.WaitAll(tasks);

            List<UploadRequest> requestsUploaded = new List<UploadRequest>();
            List<UploadRequest> requestsNotUploaded = new List<UploadRequest>(requests.Count);

            for (int i = 0; i < requests.Count; ++i)
            {
                if (tasks[i].Result)
                    requestsNotUploaded.Add(requests[i]);
                else requestsUploaded.Add(requests[i]);
            }

            return new UploadResult(requestsNotUploaded, requestsUploaded);
        }

        static async Task<bool> UploadAsync(
            UploadRequest uploadRequest,
            string serverId,
            string bucket,
            SemaphoreSlim throttle,
            AmazonS3Client s3Client)
        {
            await throttle.WaitAsync();

            try
            {
                PutObjectRequest request = new PutObjectRequest();
                request.BucketName = bucket;
                request.ContentType = "application/octet-stream";
                request.Key = S3BlobKey.GetFullKey(
                    serverId, uploadRequest.OrgId, uploadRequest.RepId,
                    uploadRequest.RevId, uploadRequest.Segment);

                using (FileStream dataStream = File.Open(uploadRequest.CachedFilePath,
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (BinaryReader reader = new BinaryReader(dataStream))
                    {
                        // Header walk: the compression value is the two bytes at offset 10, the
                        // flag byte sits at offset 20 after 8 skipped bytes, and 4 more skipped
                        // bytes leave the stream at offset 25, where the payload starts.
                        dataStream.Position = 10;
                        short compression = reader.ReadInt16();
                        dataStream.Seek(8, SeekOrigin.Current);
                        bool isLast = reader.ReadBoolean();
                        dataStream.Seek(4, SeekOrigin.Current);

                        request.Metadata.Add("compression",
                            BlobMetadata.GetMetadataValueFromCompression(compression));
                        request.Metadata.Add(
                            "islast", BlobMetadata.GetMetadataValueFromIsLast(isLast));

                        // Stops the SDK from rewinding the stream to position 0 before sending.
                        request.AutoResetStreamPosition = false;
                        // The SDK takes the whole stream length as the content length, so the
                        // stream starts at the payload, as the Azure and Google uploads do.
                        request.InputStream = InitialOffsetStream.Build(dataStream, dataStream.Position, false);
                        await s3Client.PutObjectAsync(request);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A cache file that has vanished is logged at info level and returns true, the
                // same value as a completed upload.
                if (!File.Exists(uploadRequest.CachedFilePath))
                {
                    mLog.InfoFormat(
                        "Cached file '{0}' cannot be upload because it no longer exists.",
                        uploadRequest.CachedFilePath);
                    return true;
                }

                // Any other failure is logged with the region endpoint name and returns false.
                mLog.ErrorFormat(
                    "Unable to upload '{0}' to '{1}': {2}",
                    uploadRequest.CachedFilePath,
                    s3Client.Config.RegionEndpointServiceName,
                    ex.Message);

                return false;
            }
            finally
            {
                // Released in finally so each upload frees its slot whatever its outcome.
                throttle.Release();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly string mBucketName;
        readonly SemaphoreSlim mThrottle;
        readonly AmazonS3Client mClient;
    }

}
