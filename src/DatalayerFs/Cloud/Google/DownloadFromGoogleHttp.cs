/*
 * Downloads a batch of blob segments from a Google Cloud Storage bucket over its JSON HTTP API
 * into files of a local read cache. Download starts one asynchronous task per requested segment,
 * blocks until all finish, then adds up the downloaded sizes and collects the segments that
 * returned no data. Each task waits on a shared semaphore and fetches the object's JSON metadata.
 * It then writes a fixed header to the cache file, streams the object body after that header, and
 * records the file in the LRU. A 404 on metadata counts as no data; other failures are logged and
 * rethrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

using Newtonsoft.Json.Linq;


using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.Utils.Buffers;

using Google.Apis.Auth.OAuth2;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Google
{
    class DownloadFromGoogleHttp : CloudBlobQuery.IDownloadFromCloud
    {
        public DownloadFromGoogleHttp(
            HttpClient httpClient,
            string serverId,
            string bucketName,
            SemaphoreSlim throttle,
            GoogleCredential credentials)
        {
            mHttpClient = httpClient;
            mServerId = serverId;
            // The template yields a relative path such as storage/v1/b/{bucket}/o/, to which each
            // escaped object name is appended.
            mBucketBasePath = string.Format(BUCKET_BASE_URI_TEMPLATE, bucketName);
            mThrottle = throttle;
            mCredentials = credentials;
        }

        DownloadResult CloudBlobQuery.IDownloadFromCloud.Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru)
        {
            // The repository prefix is computed once per batch and reused for every request's key.
            var repBlobsPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(mServerId, orgId, repId);
            var orgFolder = OrganizationFolder.Get(orgId);
            // Tasks are stored at the same index as their request, so results can be paired back
            // after the wait.
            Task<int>[] downloadTasks = new Task<int>[requests.Count];

            for (int i = 0; i < requests.Count; ++i)
            {
                string blobKey = GetBlobKey(orgId, requests[i], repBlobsPrefix);

                downloadTasks[i] = DownloadBlobHttpAsync(
                    mHttpClient,
                    orgFolder,
                    repId,
                    requests[i],
                    readCacheRepoPath,
                    blobKey,
                    mBucketBasePath,
                    readCachelru,
                    mThrottle,
                    mCredentials);
            }

            // This blocks the calling thread; if any task faulted, WaitAll throws an
            // AggregateException and no partial result is returned.
            Task.WaitAll(downloadTasks);

            DownloadResult result = new DownloadResult();
            for (int i = 0; i < requests.Count; ++i)
            {
                int downloadedSize = downloadTasks[i].Result;

                // The -1 sentinel is never added to Size, so a missing segment contributes nothing
                // to the total.
                if (downloadedSize == NODATA)
                {
                    result.RequestsThatReturnedNoData.Add(requests[i]);
                    continue;
                }

                result.Size += downloadedSize;
            }
            return result;
        }

        async static Task<int> DownloadBlobHttpAsync(
            HttpClient httpClient,
            string orgFolder,
            RepId repId,
            DataObjIdPlusSegment request,
            string readCacheRepoPath,
            string blobKey,
            string bucketBasePath,
            ProxyLeastRecentlyUsed readCacheLru,
            SemaphoreSlim throttle,
            GoogleCredential credentials)
        {
            // The semaphore caps concurrent downloads among all holders of it; the finally block
            // releases it on the early no-data return and on exceptions too.
            await throttle.WaitAsync();
            try
            {
                // EscapeDataString also escapes '/', so a key such as a/b becomes a%2Fb and the
                // object name stays one path segment.
                string blobEscapedKey = Uri.EscapeDataString(blobKey);
                string cachedRevFullPath = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepoPath,
                    request.ObjId,
                    request.Segment);

                int dataSize = 0;
                short compression = 0;
                bool bIsLast = false;

                string uriBase = bucketBasePath + blobEscapedKey;
                // With alt=json the API returns the object resource (size and custom metadata);
                // with alt=media it returns the content bytes.
                string metadataUri = uriBase + "?alt=json";
                string dataUri = uriBase + "?alt=media";

                try
                {
                    string metadata = await RunRequestWithRetries.RunWithResultAsync(
                        async () =>
                        {
                            return await DownloadStringAsync(httpClient, metadataUri, credentials);
                        },
                        "download blob metadata");

                    // DownloadStringAsync reports a 404 as success with a null result, so a
                    // missing segment ends here and no cache file is created.
                    if (string.IsNullOrEmpty(metadata))
                    {
                        mLog.DebugFormat(
                            "The segment {0} of revision {1} a repository {2} doesn't exist",
                            request.Segment, request.ObjId, repId);
                        return NODATA;
                    }

                    ParseMetadata(metadata, out compression, out dataSize, out bIsLast);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error getting metadata of {0} - {1}", blobKey, ex.Message);
                    mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                    throw;
                }

                try
                {
                    // FileMode.Create truncates any existing cache file for this segment, so a
                    // re-download replaces it.
                    using (FileStream fs = new FileStream(
                        cachedRevFullPath,
                        FileMode.Create,
                        FileAccess.Write))
                    {
                        using (PlasticBinaryWriter writer = new PlasticBinaryWriter(fs))
                        {
                            // The write order here defines the header layout of the cache file:
                            // version, object id, compression, segment, last flag, then data size.
                            writer.WriteInt16(METADATA_VERSION);
                            writer.WriteInt64(request.ObjId);
                            writer.WriteInt16(compression);
                            writer.WriteUInt64(request.Segment);
                            writer.WriteBool(bIsLast);
                            writer.WriteInt32(dataSize);
                            // Flushing pushes the header bytes into fs so that fs.Position below
                            // points at the end of the header.
                            writer.Flush();
                        }

                        // The body offset is passed to the download so that every retry seeks back
                        // here and overwrites any partial data.
                        long dataIndex = fs.Position;

                        // Zero-size objects skip the media request and leave a file holding only
                        // the header.
                        if (dataSize > 0)
                            await RunRequestWithRetries.RunAsync(
                                async () =>
                                {
                                    return await DownloadToStreamAsync(
                                        httpClient, dataUri, credentials, fs, dataIndex);
                                },
                                "download blob");
                    }

                    // The LRU entry is added after the file stream is closed and uses the payload
                    // size, not the header size.
                    readCacheLru.Use(
                        orgFolder,
                        repId,
                        request.ObjId,
                        request.Segment,
                        DateTime.Now,
                        (ulong)dataSize);

                    return dataSize;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error getting data of {0} - {1}", blobKey, ex.Message);
                    mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                    throw;
                }
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Size comes from the object's top-level size field, and compression and the last flag
        /// come from its custom metadata. If the metadata block or a key is absent, indexing a null
        /// token throws, and the caller logs and rethrows.
        /// </summary>
        static void ParseMetadata(
            string metadata, out short compression, out int size, out bool bIsLast)
        {
            JObject critics = JObject.Parse(metadata);
            JToken userCrits = critics["metadata"];
            JToken compressionToken = userCrits["compression"];
            JToken islastToken = userCrits["islast"];
            JToken sizeToken = critics["size"];

            compression = BlobMetadata.GetCompressioFromMetadataValue(
                compressionToken.Value<string>());

            size = sizeToken.Value<int>();

            bIsLast = BlobMetadata.GetIsLastFromMetadataValue(islastToken.Value<string>());
        }

        /// <summary>
        /// A 404 is returned as OK with a null Result, so the retry wrapper treats it as finished
        /// and the caller sees a missing segment. Other non-success codes come back with a null
        /// Result.
        /// </summary>
        async static Task<RunRequestWithRetries.RequestWithResult<string>> DownloadStringAsync(
            HttpClient client, string uri, GoogleCredential credentials)
        {
            RunRequestWithRetries.RequestWithResult<string> result = new RunRequestWithRetries.RequestWithResult<string>();

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
            await GoogleAuthorization.SetForHttpRequestAsync(request, credentials);
            HttpResponseMessage response = await client.SendAsync(request);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                result.HttpCode = HttpStatusCode.OK;
                return result;
            }

            result.HttpCode = response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                return result;
            }

            string content = await response.Content.ReadAsStringAsync();

            result.Result = content;
            return result;
        }

        async static Task<HttpStatusCode> DownloadToStreamAsync(
            HttpClient httpClient,
            string uri,
            GoogleCredential credentials,
            Stream destinationStream,
            long dataIndex)
        {
            // Credentials are applied to the request rather than the shared HttpClient, so they
            // affect only this request.
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
            // The seek happens before the request is sent, so every attempt starts writing at the
            // end of the header.
            await GoogleAuthorization.SetForHttpRequestAsync(request, credentials);
            destinationStream.Seek(dataIndex, SeekOrigin.Begin);

            using HttpResponseMessage response = await httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead);

            // On failure, the stream is left untouched past the seek, and the status code goes
            // back to the retry wrapper.
            if (!response.IsSuccessStatusCode)
                return response.StatusCode;

            using (Stream sourceStream = await response.Content.ReadAsStreamAsync())
            {
                // The Content-Length is used only to size the copy buffer; reading Value throws if
                // the response carries no such header.
                await CopyUsingBuffer(
                    response.Content.Headers.ContentLength.Value,
                    sourceStream,
                    destinationStream);
            }

            return response.StatusCode;
        }

        async static Task CopyUsingBuffer(long length, Stream sourceStream, Stream destinationStream)
        {
            // The buffer is capped at 4 MB: a 1 MB body gets a 1 MB buffer, while a 10 MB body
            // reuses a 4 MB buffer over several reads.
            long bufferSize = length < MB_4 ? length : MB_4;
            byte[] buffer = FlexibleBufferPool.Shared.TakeBuffer((int)bufferSize, 100);
            try
            {
                int bytesRead;
                while ((bytesRead = await sourceStream.ReadAsync(
                    buffer, OFFSET, buffer.Length)) != 0)
                {
                    await destinationStream.WriteAsync(buffer, OFFSET, bytesRead);
                }
            }
            finally
            {
                // The buffer goes back to the shared pool even if a read or write throws.
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// For an organization and object the test helper selects, the key is replaced by a fixed
        /// test path; otherwise it is the repository prefix plus a name built from the object id
        /// and segment.
        /// </summary>
        static string GetBlobKey(uint orgId, DataObjIdPlusSegment request, string blobsPrefix)
        {
            long seid;
            if (FakeBlobsFor50KUsersTest.UseTranslatedBlobKey(
                orgId, request.ObjId, out seid))
            {
                return $"50kuserstest/blobs/{seid}";
            }

            return blobsPrefix + GoogleBlobKey.GetBlobName(request.ObjId, request.Segment);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly HttpClient mHttpClient;
        readonly string mServerId;
        readonly string mBucketBasePath;
        readonly SemaphoreSlim mThrottle;

        readonly GoogleCredential mCredentials;

        const int OFFSET = 0;
        /// <summary>
        /// -1 separates a segment that does not exist from one whose data size is 0.
        /// </summary>
        const int NODATA = -1;
        const short METADATA_VERSION = 1;

        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes.
        /// </summary>
        const int MB_4 = 4 * 1024 * 1024;

        const string BUCKET_BASE_URI_TEMPLATE = "storage/v1/b/{0}/o/";
    }
}
