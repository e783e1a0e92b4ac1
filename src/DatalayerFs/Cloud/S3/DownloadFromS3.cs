/*
 * Fetches requested revision segments from S3 into a local read cache and registers each written
 * file with an LRU tracker. Download starts one throttled async download per request, waits for
 * all of them, then sums the payload sizes and collects the requests whose objects were not found.
 * Each cache file begins with a binary header holding version, object id, compression, segment,
 * last-segment flag and payload length, followed by the object's bytes appended from the S3
 * response. Errors other than not-found propagate out of Download through Task.WaitAll.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Common;
using Codice.LogWrapper;
using CmSerialization = Codice.CM.Common.Serialization;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;

using Codice.CM.Data;


namespace DatalayerFs.Cloud.S3
{
    internal class DownloadFromS3 : CloudBlobQuery.IDownloadFromCloud
    {
        internal DownloadFromS3(
            string serverId,
            string bucketName,
            SemaphoreSlim throttle,
            AmazonS3Client s3Client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mThrottle = throttle;
            mClient = s3Client;
        }

        DownloadResult CloudBlobQuery.IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru)
        {
            string repBlobsPrefix = S3BlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            string orgFolder = OrganizationFolder.Get(orgId);

            // Tasks are indexed like requests so that each result can be matched back to its
            // request below.
            Task<int>[] downloadTasks = new Task<int>[requests.Count];

            for (int i = 0; i < requests.Count; i++)
            {
                string blobKey = GetBlobKey(orgId, requests[i], repBlobsPrefix);
                downloadTasks[i] = DownloadAsync(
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

            // Throws an AggregateException if any download fails for a reason other than
            // not-found.
            Task.WaitAll(downloadTasks);
            DownloadResult downloadResult = new DownloadResult();

            for (int i = 0; i < requests.Count; i++)
            {
                int downloadSize = downloadTasks[i].Result;

                // Missing segments are reported separately and add nothing to Size.
                if (downloadSize == SEGMENT_NOT_FOUND_IN_CLOUD)
                {
                    downloadResult.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                downloadResult.Size += downloadSize;
            }

            return downloadResult;
        }

        /// <summary>
        /// Returns the object's byte count, or SEGMENT_NOT_FOUND_IN_CLOUD when the object is
        /// missing. The throttle slot is held for the whole request, file write and LRU update. A
        /// missing object throws before the file is created, so nothing is written in that case.
        /// </summary>
        static async Task<int> DownloadAsync(
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment dataRequest,
            string readCacheRepoPath,
            string blobKey,
            string bucket,
            ProxyLeastRecentlyUsed readCachelru,
            SemaphoreSlim throttle,
            AmazonS3Client s3Client)
        {
            int size;

            await throttle.WaitAsync();

            try
            {
                GetObjectRequest request = new GetObjectRequest();
                request.BucketName = bucket;
                request.Key = blobKey;

                string fullPathToWrite = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepoPath, dataRequest.ObjId, dataRequest.Segment);

                using (GetObjectResponse response = await s3Client.GetObjectAsync(request))
                {
                    Int16 compression =
                        BlobMetadata.GetCompressioFromMetadataValue(
                            GetMetadataValue("compression", response));

                    bool isLast =
                        BlobMetadata.GetIsLastFromMetadataValue(
                            GetMetadataValue("islast", response));

                    int fileHeaderSize = 0;

                    using (FileStream writeStream = new FileStream(
                        fullPathToWrite, FileMode.Create, FileAccess.Write))
                    {
                        CmSerialization.PlasticBinaryWriter fileWriter =
                            new CmSerialization.PlasticBinaryWriter(writeStream);
                        try
                        {
                            fileWriter.WriteInt16(BLOB_FILE_VERSION);
                            fileWriter.WriteInt64(dataRequest.ObjId);
                            fileWriter.WriteInt16(compression);
                            fileWriter.WriteUInt64(dataRequest.Segment);
                            fileWriter.WriteBool(isLast);
                            // The last header field is the length of the object body, not of the
                            // header. For example, a 4096-byte object is stored as 4096 here, and
                            // the method returns 4096.
                            fileHeaderSize = (int)response.ResponseStream.Length;
                            fileWriter.WriteInt32(fileHeaderSize);
                        }
                        finally
                        {
                            // The header file must be closed before the next step reopens the same
                            // path in append mode.
                            fileWriter.Close();
                        }
                    }

                    // With append true, the body goes after the header rather than replacing it.
                    await response.WriteResponseStreamToFileAsync(
                        fullPathToWrite,
                        true,
                        CancellationToken.None);

                    // The LRU entry counts header plus payload; for the 4096-byte example that is
                    // 4096 + 25 = 4121 bytes.
                    readCachelru.Use(
                        orgFolder,
                        repId,
                        dataRequest.ObjId,
                        dataRequest.Segment,
                        DateTime.UtcNow,
                        (ulong)fileHeaderSize + BLOB_FILE_HEADER_SIZE);

                    size = fileHeaderSize;
                }
            }
            catch (AmazonS3Exception ex)
            {
                // Only errors IsS3NotFoundError reports as not found are turned into the sentinel;
                // any other S3 error is rethrown, after the finally block releases the throttle.
                if (!IsS3NotFoundError.Check(ex))
                    throw;

                mLog.DebugFormat(
                    "The segment {0} of revision {1} at repostiory {2} doesn't exist.",
                    dataRequest.Segment, dataRequest.ObjId, repId);
                size = SEGMENT_NOT_FOUND_IN_CLOUD;
            }
            finally
            {
                throttle.Release();
            }

            return size;
        }

        /// <summary>
        /// Reads user metadata stored on the object by looking it up under the x-amz-meta- prefix
        /// plus the given name.
        /// </summary>
        static string GetMetadataValue(
            string metadataKey,
            GetObjectResponse response)
        {
            return response.Metadata[METADATA_KEY_PREFIX_IN_S3_RESPONSE + metadataKey];
        }

        /// <summary>
        /// When FakeBlobsFor50KUsersTest supplies a translated number, the blob is read from the
        /// fixed 50kuserstest/blobs/ folder under that number. Otherwise it comes from the
        /// repository's blob prefix plus the name S3BlobKey derives from object id and segment.
        /// </summary>
        static string GetBlobKey(
            uint orgId,
            DataObjIdPlusSegment dataRequest,
            string repBlobsPrefix)
        {
            long translatedBlobKey;
            if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(
                orgId, dataRequest.ObjId, out translatedBlobKey))
                return "50kuserstest/blobs/" + translatedBlobKey.ToString();

            return repBlobsPrefix + S3BlobKey.GetBlobName(
                dataRequest.ObjId, dataRequest.Segment);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly string mBucketName;
        readonly AmazonS3Client mClient;
        readonly SemaphoreSlim mThrottle;

        /// <summary>
        /// Negative so it cannot be confused with a real payload length, which is never below zero.
        /// </summary>
        const int SEGMENT_NOT_FOUND_IN_CLOUD = -1;
        const short BLOB_FILE_VERSION = 1;
        /// <summary>
        /// The header written in DownloadAsync is Int16, Int64, Int16, UInt64, bool and Int32; this
        /// constant is the byte count the LRU adds for it.
        /// </summary>
        const ulong BLOB_FILE_HEADER_SIZE = 25;
        const string METADATA_KEY_PREFIX_IN_S3_RESPONSE = "x-amz-meta-";
    }
}
