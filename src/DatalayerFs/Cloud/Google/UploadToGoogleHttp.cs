/*
 * Uploads cached segment files to a Google Cloud Storage bucket through its JSON REST API.
 * TryUpload starts one task per request, waits for all of them, and sorts the requests into
 * completed and failed lists by each task's boolean result. Each task waits on the shared
 * semaphore and reads a compression flag and a last-segment flag from the file header. It posts
 * the bytes after the header as the object's content, then patches the object's metadata with
 * those flags, and both requests run through RunRequestWithRetries. The URI templates are
 * relative, so the shared HttpClient must carry the storage service's base address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Google.Apis.Auth.OAuth2;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using static DatalayerFs.Cloud.UploadWriteCacheToCloud;

namespace DatalayerFs.Cloud.Google
{
    internal class UploadToGoogleHttp : IUploadToCloud
    {
        public UploadToGoogleHttp(
            HttpClient httpClient,
            string serverId,
            string bucketName,
            SemaphoreSlim throttle,
            GoogleCredential credentials)
        {
            mHttpClient = httpClient;
            mServerId = serverId;
            mDataBaseUri = string.Format(DATA_BASE_URI_TEMPLATE, bucketName);
            mMetadataBaseUri = string.Format(METADATA_BASE_URI_TEMPLATE, bucketName);
            mThrottle = throttle;
            mCredentials = credentials;
        }

        UploadResult IUploadToCloud.TryUpload(List<UploadRequest> requests)
        {
            Task<bool>[] tasks = new Task<bool>[requests.Count];

            for (int i = 0; i < requests.Count; i++)
            {
                tasks[i] = UploadBlobHttpAsync(
                    mHttpClient,
                    requests[i],
                    mServerId,
                    mDataBaseUri,
                    mMetadataBaseUri,
                    mThrottle,
                    mCredentials);
            }

            // Each task turns failures inside its try block into a false result, so here the wait
            // normally only blocks until every upload has finished.
            Task.WaitAll(tasks);

            List<UploadRequest> failedUploads = new List<UploadRequest>();
            List<UploadRequest> completedUploads = new List<UploadRequest>(requests.Count);

            // The tasks array lines up with requests by index, so each result is matched back to
            // the request that produced it.
            for (int i = 0; i < requests.Count; i++)
            {
                if (tasks[i].Result)
                {
                    completedUploads.Add(requests[i]);
                    continue;
                }

                failedUploads.Add(requests[i]);
            }

            return new UploadResult(completedUploads, failedUploads);
        }

        static async Task<bool> UploadBlobHttpAsync(
            HttpClient httpClient,
            UploadRequest uploadRequest,
            string serverId,
            string dataBaseUri,
            string metadataBaseUri,
            SemaphoreSlim throttle,
            GoogleCredential credentials)
        {
            // This wait sits before the try, so the finally only releases a slot that was actually
            // acquired; the semaphore's count limits how many uploads run at once across all
            // callers that share it.
            await throttle.WaitAsync();

            // The key starts empty so the error log below can still print it if building the key
            // throws.
            string fullKey = string.Empty;

            try
            {
                fullKey = GoogleBlobKey.GetFullKey(serverId,
                    uploadRequest.OrgId, uploadRequest.RepId, uploadRequest.RevId, uploadRequest.Segment);
                // The key is escaped as one value, so a slash inside it becomes "%2F". That keeps
                // the key a single query value in the upload URI and a single path segment in the
                // metadata URI.
                string objectKey = Uri.EscapeDataString(fullKey);

                short compressionFlag = 0;
                bool bIsLast = false;
                using (FileStream fileStream = new FileStream(uploadRequest.CachedFilePath,
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);

                    // Header layout as read here: the compression flag starts at byte 10, 8 bytes
                    // are skipped, then comes the last-segment flag, then 4 more bytes before the
                    // data.
                    fileStream.Position = 10;

                    compressionFlag = reader.ReadInt16();

                    fileStream.Seek(8, SeekOrigin.Current);

                    bIsLast = reader.ReadBoolean();

                    // Skip to compressed data
                    fileStream.Seek(
                        4,
                        SeekOrigin.Current);
                    // The data offset is taken from the current position rather than a constant,
                    // so it reflects exactly what the reader consumed.
                    long dataIndex = fileStream.Position;

                    await RunRequestWithRetries.RunAsync(
                        () => UploadDataAsync(
                            httpClient,
                            dataBaseUri + objectKey,
                            credentials,
                            fileStream,
                            dataIndex),
                        "upload blob");
                }

                // The metadata patch targets the object that the upload creates, so it runs only
                // after the content upload returned; if the upload throws, this step is skipped.
                await RunRequestWithRetries.RunAsync(
                    () => PatchMetadataAsync(
                        httpClient,
                        metadataBaseUri + objectKey,
                        credentials,
                        compressionFlag,
                        bIsLast),
                    "upload blob metadata");

                return true;
            }
            catch (Exception e)
            {
                // A missing cached file is reported as success, so the request goes into the
                // completed list and is not offered again as failed.
                if (!File.Exists(uploadRequest.CachedFilePath))
                {
                    mLog.InfoFormat(
                        "Cached file '{0}' cannot be upload because it no longer exists.",
                        uploadRequest.CachedFilePath);
                    return true;
                }

                mLog.ErrorFormat(
                    "Unable to upload '{0}' to '{1}': {2}",
                    uploadRequest.CachedFilePath,
                    fullKey,
                    e.Message);

                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        static async Task<HttpStatusCode> UploadDataAsync(
            HttpClient httpClient,
            string uri,
            GoogleCredential credentials,
            Stream fileStream,
            long dataIndex)
        {
            // Every retry attempt calls this method again and builds a new wrapper that starts at
            // dataIndex, so each attempt sends the body from the start of the data.
            using (InitialOffsetStream partialStream = InitialOffsetStream.Build(fileStream, dataIndex, false))
            using (StreamContent httpContent = new StreamContent(partialStream))
            {
                httpContent.Headers.Add("Content-Type", "application/octet-stream");

                // Authorization is set on this request only, right before sending, so concurrent
                // requests through the shared client do not change each other's headers.
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri);
                request.Content = httpContent;
                await GoogleAuthorization.SetForHttpRequestAsync(request, credentials);
                using (HttpResponseMessage response =
                    await httpClient.SendAsync(request))
                {
                    // The status code is returned without being checked here; deciding what counts
                    // as success is left to the caller.
                    return response.StatusCode;
                }
            }
        }

        static async Task<HttpStatusCode> PatchMetadataAsync(
            HttpClient httpClient,
            string uri,
            GoogleCredential credentials,
            short compression,
            bool bIsLast)
        {
            // The flags are turned into metadata strings by BlobMetadata, so both Google and Azure
            // uploads can share one encoding.
            string metadataJson = string.Format(
                METADATA_JSON_TEMPLATE,
                BlobMetadata.GetMetadataValueFromCompression(compression),
                BlobMetadata.GetMetadataValueFromIsLast(bIsLast));

            using (StringContent httpContent = new StringContent(
                metadataJson, Encoding.UTF8, "application/json"))
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Patch, uri);
                request.Content = httpContent;
                await GoogleAuthorization.SetForHttpRequestAsync(request, credentials);
                using (HttpResponseMessage response =
                    await httpClient.SendAsync(request))
                {
                    return response.StatusCode;
                }
            }
        }

        readonly HttpClient mHttpClient;
        readonly string mServerId;
        readonly string mDataBaseUri;
        readonly string mMetadataBaseUri;
        readonly SemaphoreSlim mThrottle;
        readonly GoogleCredential mCredentials;

        const string DATA_BASE_URI_TEMPLATE = "upload/storage/v1/b/{0}/o?uploadType=media&name=";
        const string METADATA_BASE_URI_TEMPLATE = "storage/v1/b/{0}/o/";
        /// <summary>
        /// The doubled braces escape string.Format, so the result is
        /// {"metadata":{"compression":"X","islast":"Y"}} with X and Y filled in.
        /// </summary>
        const string METADATA_JSON_TEMPLATE =
            "{{\"metadata\":{{\"compression\":\"{0}\",\"islast\":\"{1}\"}}}}";

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
