/*
 * Maps backup paths onto S3 keys under one per-repository prefix and implements IBackupStorage
 * upload, delete, list and existence checks against a single bucket. Each operation joins the
 * stored base prefix to the caller's relative path by plain string concatenation. Each operation
 * runs inside a Datadog span tagged with the key, bucket and an HTTP-style method and status.
 * Directory deletion first lists every key under the prefix, then removes them with batched
 * multi-object deletes issued concurrently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Datadog.Trace;
using DatalayerFs.Cloud.S3;
using Codice.CM.Common;
using static DatalayerFs.Backup.RepositoryBackup;

namespace DatalayerFs.Backup
{
    class UploadBackupToS3 : IBackupStorage
    {
        /// <summary>
        /// Used directly for list and delete calls, and shared with mTransfer for uploads.
        /// </summary>
        readonly AmazonS3Client mS3Client;
        readonly TransferUtility mTransfer;
        readonly string mBucketName;

        /// <summary>
        /// Per-server, organization and repository prefix that every key starts with; relative
        /// paths are appended to it with no separator inserted.
        /// </summary>
        readonly string mRemoteBasePath;

        /// <summary>
        /// S3 accepts at most 1000 keys in one DeleteObjects request, so directory deletion batches
        /// by this size.
        /// </summary>
        const int S3_DELETE_REQUEST_LIMIT = 1000;

        internal UploadBackupToS3(
            string awsAccessKeyId,
            string awsSecretAccessKey,
            string region,
            string bucketName,
            string serverId,
            uint orgId,
            RepId repId)
        {
            mS3Client = BuildS3Client.BuildClient(
                awsAccessKeyId,
                awsSecretAccessKey,
                region);

            mTransfer = new TransferUtility(mS3Client);

            mBucketName = bucketName;
            mRemoteBasePath = S3BlobKey.GetRepBackupFolderPrefix(
                serverId, orgId, repId);
        }

        async Task IBackupStorage.UploadFileAsync(
            Stream file,
            string relativePath,
            IUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            string remotePath = mRemoteBasePath + relativePath;
            await UploadToS3Async(
                mTransfer,
                file,
                mBucketName,
                remotePath,
                uploadNotifier,
                cancellationToken);
        }

        async Task IBackupStorage.DeleteFileAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string keyToDelete = mRemoteBasePath + relativePath;

            Scope s3Span = null;

            // The span is created inside the try and disposed through a null check, so it is
            // closed even when the delete throws, and nothing is disposed if StartActive itself
            // fails.
            try
            {
                s3Span = Tracer.Instance.StartActive("s3.delete-file-request",
                    serviceName: "backup.http-client",
                    startTime: DateTime.UtcNow);

                s3Span.Span.Type = SpanTypes.Http;
                s3Span.Span.ResourceName = string.Format("DELETE {0}", keyToDelete);
                s3Span.Span.SetTag(Tags.HttpMethod, "DELETE");
                s3Span.Span.SetTag("key", keyToDelete);
                s3Span.Span.SetTag("bucket", mBucketName);

                DeleteObjectResponse response = await mS3Client.DeleteObjectAsync(
                    mBucketName, keyToDelete, cancellationToken);

                // The status tag is only set when the request returns; on an exception the span
                // closes without it.
                s3Span.Span.SetTag(Tags.HttpStatusCode, response.HttpStatusCode.ToString());
            }
            finally
            {
                s3Span?.Dispose();
            }
        }

        async Task IBackupStorage.DeleteDirectoryAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string prefixToDelete = mRemoteBasePath + relativePath;

            Scope s3Span = null;

            try
            {
                s3Span = Tracer.Instance.StartActive("s3.delete-dir-request",
                    serviceName: "backup.http-client",
                    startTime: DateTime.UtcNow);

                s3Span.Span.Type = SpanTypes.Http;
                s3Span.Span.ResourceName = string.Format("DELETE {0}", prefixToDelete);
                s3Span.Span.SetTag(Tags.HttpMethod, "DELETE");
                s3Span.Span.SetTag("key", prefixToDelete);
                s3Span.Span.SetTag("bucket", mBucketName);

                // GetKeys follows pagination, so this holds every key under the prefix, not just
                // the first page.
                List<string> keysToDelete = await GetKeys(
                    prefixToDelete,
                    cancellationToken);

                // Each batch produced by InChunks becomes its own DeleteObjects call, and all
                // calls run at once; the lambda parameter is one batch, not the full list. The
                // token is not passed on, so cancellation does not reach these requests.
                await Task.WhenAll(keysToDelete.InChunks(S3_DELETE_REQUEST_LIMIT)
                    .Select(keysToDelete =>
                        DeleteObjects(keysToDelete, mBucketName, mS3Client)));

                // Since DeleteObjects doesn't return the status code we fake one of 200.
                s3Span.Span.SetTag(Tags.HttpStatusCode, "200");
            }
            finally
            {
                s3Span?.Dispose();
            }
        }

        async Task<List<string>> IBackupStorage.ListDirectoriesAsync(
            CancellationToken cancellationToken)
        {
            List<string> directories = new List<string>();

            Scope s3Span = null;

            try
            {
                s3Span = Tracer.Instance.StartActive("s3.list-directories-request",
                    serviceName: "backup.http-client",
                    startTime: DateTime.UtcNow);

                s3Span.Span.Type = SpanTypes.Http;
                s3Span.Span.ResourceName = string.Format("LIST {0}", mRemoteBasePath);
                s3Span.Span.SetTag(Tags.HttpMethod, "GET");
                s3Span.Span.SetTag("key", mRemoteBasePath);
                s3Span.Span.SetTag("bucket", mBucketName);

                // With Delimiter "/", S3 groups keys by the segment after the prefix and returns
                // each group once in CommonPrefixes instead of listing every object. For example,
                // keys "base/full1/a" and "base/full1/b" yield the single prefix "base/full1/".
                ListObjectsRequest request = new ListObjectsRequest
                {
                    BucketName = mBucketName,
                    Prefix = mRemoteBasePath,
                    Delimiter = "/"
                };

                ListObjectsResponse response = await mS3Client.ListObjectsAsync(
                    request, cancellationToken);

                foreach (string prefix in response.CommonPrefixes)
                {
                    if (!prefix.StartsWith(mRemoteBasePath))
                        continue;

                    // Strips the base prefix and then removes every "/" in what remains, so
                    // "base/full1/" becomes "full1".
                    directories.Add(prefix.Substring(mRemoteBasePath.Length).Replace("/", string.Empty));
                }

                s3Span.Span.SetTag(Tags.HttpStatusCode, response.HttpStatusCode.ToString());

                return directories;
            }
            finally
            {
                s3Span?.Dispose();
            }
        }

        async Task<bool> IBackupStorage.FileExists(
            string relativePath,
            CancellationToken cancellationToken)
        {
            string keyToCheck = mRemoteBasePath + relativePath;

            Scope s3Span = null;

            try
            {
                s3Span = Tracer.Instance.StartActive("s3.file-exist-request",
                    serviceName: "backup.http-client",
                    startTime: DateTime.UtcNow);

                s3Span.Span.Type = SpanTypes.Http;
                s3Span.Span.ResourceName = string.Format("EXIST {0}", keyToCheck);
                s3Span.Span.SetTag(Tags.HttpMethod, "GET");
                s3Span.Span.SetTag("key", keyToCheck);
                s3Span.Span.SetTag("bucket", mBucketName);

                // No delimiter is set, so this is a prefix match: a check for "x/file" also
                // returns true when only "x/file.bak" exists.
                ListObjectsRequest request = new ListObjectsRequest
                {
                    BucketName = mBucketName,
                    Prefix = keyToCheck
                };

                ListObjectsResponse response = await mS3Client.ListObjectsAsync(
                    request, cancellationToken);

                // No status code tag is recorded on this path, unlike the other operations.
                return response.S3Objects.Count > 0;
            }
            finally
            {
                s3Span?.Dispose();
            }
        }

        /// <summary>
        /// The span is declared with using, so it is disposed when the method exits, after the
        /// event handler is detached in the finally block.
        /// </summary>
        static async Task UploadToS3Async(
            TransferUtility transfer,
            Stream localFile,
            string bucketName,
            string remotePath,
            IUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            using Scope s3Span = Tracer.Instance.StartActive("s3.upload-request",
                serviceName: "backup.http-client",
                startTime: DateTime.UtcNow);

            TransferUtilityUploadRequest request = new TransferUtilityUploadRequest();
            request.BucketName = bucketName;
            // Leaves the stream open after the upload, so the caller keeps ownership and must
            // dispose it.
            request.AutoCloseStream = false;
            request.InputStream = localFile;
            request.Key = remotePath;

            s3Span.Span.Type = SpanTypes.Http;
            s3Span.Span.ResourceName = string.Format("PUT {0}", remotePath);
            s3Span.Span.SetTag(Tags.HttpMethod, "PUT");
            s3Span.Span.SetTag("key", remotePath);
            s3Span.Span.SetTag("bucket", bucketName);
            // ContentType is read before anything assigns it, so the tag carries the request's
            // default value.
            s3Span.Span.SetTag("contentType", request.ContentType);
            // Reading Length requires a seekable stream; a non-seekable one throws here, before
            // any upload starts.
            s3Span.Span.SetTag("size", localFile.Length.ToString());

            void uploadHandler(object sender, UploadProgressArgs e)
            {
                // Forwards the SDK's transferred-byte count for this request to the notifier on
                // each progress event.
                uploadNotifier.BytesUploaded(e.TransferredBytes);
            }

            try
            {
                request.UploadProgressEvent += uploadHandler;
                await transfer.UploadAsync(request, cancellationToken);

                // Set only after UploadAsync completes without throwing; failures leave the span
                // with no status tag.
                s3Span.Span.SetTag(Tags.HttpStatusCode, "200");
            }
            finally
            {
                // Detaching in finally keeps the local handler, and the notifier it captures, from
                // staying attached to the request after failure or cancellation.
                request.UploadProgressEvent -= uploadHandler;
            }
        }

        /// <summary>
        /// The caller passes the full key prefix, base path included, despite the parameter name.
        /// Pages are fetched in sequence, each continuing from the previous NextMarker, until the
        /// response is no longer truncated.
        /// </summary>
        async Task<List<string>> GetKeys(
            string relativePath,
            CancellationToken cancellationToken)
        {
            List<string> keys = new List<string>();

            ListObjectsRequest request = new ListObjectsRequest();
            request.BucketName = mBucketName;
            request.Prefix = relativePath;

            ListObjectsResponse response;

            do
            {
                response = await mS3Client.ListObjectsAsync(
                    request, cancellationToken);

                keys.AddRange(response.S3Objects.Select(o => o.Key).ToList());

                // The marker must be updated before the loop test, or the next iteration would
                // request the same page again.
                request.Marker = response.NextMarker;
            }
            while (response.IsTruncated);

            return keys;
        }

        /// <summary>
        /// Builds one multi-object delete for the given keys. The caller is responsible for keeping
        /// the batch within S3_DELETE_REQUEST_LIMIT, and it ignores the returned response.
        /// </summary>
        static async Task<DeleteObjectsResponse> DeleteObjects(
            IEnumerable<string> keysToDelete,
            string bucketName,
            AmazonS3Client s3Client)
        {
            DeleteObjectsRequest request = new DeleteObjectsRequest
            {
                BucketName = bucketName
            };

            foreach (string key in keysToDelete)
            {
                request.AddKey(key);
            }

            DeleteObjectsResponse response = await s3Client.DeleteObjectsAsync(request);
            return response;
        }
    }
}
