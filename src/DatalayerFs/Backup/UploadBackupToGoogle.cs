/*
 * Stores repository backup files in a Google Cloud Storage bucket through the IBackupStorage
 * interface, placing every relative path under one fixed object-name prefix built from the server,
 * organization and repository ids. Each operation opens a Datadog span tagged as an HTTP call and
 * runs the storage request. It tags status 200 only after the request returns, so a thrown
 * exception leaves the span without that tag. Uploads stream the caller's data and pass byte
 * progress to an upload notifier, while directory listing and deletion rely on slash-delimited
 * listings. The client, bucket and prefix are set once in the constructor and shared by every
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Common;
using DatalayerFs.Cloud.Google;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using static DatalayerFs.Backup.RepositoryBackup;
using Datadog.Trace;

namespace DatalayerFs.Backup
{
    internal partial class UploadBackupToGoogle : IBackupStorage
    {
        /// <summary>
        /// Reads the service-account credentials from the key file once, so every later call on
        /// this instance uses the same client, bucket and prefix.
        /// </summary>
        internal UploadBackupToGoogle(
            string googleCloudPrivateKeyFile,
            string googleCloudBucket,
            string serverId,
            uint orgId,
            RepId repId)
        {
            // A null encryptionKey means no customer-supplied encryption key is sent with
            // requests.
            mClient = StorageClient.Create(
                GoogleCredential.FromFile(googleCloudPrivateKeyFile),
                encryptionKey: null);

            mBucketName = googleCloudBucket;

            // Relative paths are later joined to this prefix by plain concatenation with no
            // separator added, so any slash must come from the prefix or the relative path.
            mRemoteBasePath = GoogleBlobKey.GetRepBackupsFolderPrefix(serverId, orgId, repId);
        }

        async Task IBackupStorage.DeleteFileAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            using (var scope = Tracer.Instance.StartActive("google.delete-dir-request", serviceName: "backup.http-client", startTime: DateTime.UtcNow))
            {
                var span = scope.Span;

                // Deletes exactly one object, whose full name is the prefix followed by the
                // relative path.
                var blobName = mRemoteBasePath + relativePath;

                span.Type = SpanTypes.Http;
                span.ResourceName = $"DELETE {blobName}";
                span.SetTag("blobName", blobName);
                span.SetTag(Datadog.Trace.Tags.HttpMethod, "DELETE");

                // Passing null options uses the library defaults, and an error from the service
                // propagates out of the span block.
                await mClient.DeleteObjectAsync(mBucketName, blobName, null, cancellationToken);

                span.SetTag(Datadog.Trace.Tags.HttpStatusCode, "200");
            }
        }

        async Task IBackupStorage.UploadFileAsync(
            Stream file,
            string relativePath,
            IUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            // Builds the full object name the same way as the other operations before handing off
            // to the shared static upload helper.
            string remotePath = mRemoteBasePath + relativePath;
            await UploadToGoogleAsync(
                mClient,
                file,
                mBucketName,
                remotePath,
                uploadNotifier,
                cancellationToken);
        }

        async Task IBackupStorage.DeleteDirectoryAsync(
            string relativePath,
            CancellationToken cancellationToken)
        {
            using (var scope = Tracer.Instance.StartActive("google.delete-dir-request", serviceName: "backup.http-client", startTime: DateTime.UtcNow))
            {
                var span = scope.Span;
                // Treats this concatenated string as an object-name prefix, because the bucket has
                // no real directories.
                var folderPath = mRemoteBasePath + relativePath;

                span.Type = SpanTypes.Http;
                span.ResourceName = $"DELETE {folderPath}";
                span.SetTag(Datadog.Trace.Tags.HttpMethod, "DELETE");
                span.SetTag("key", folderPath);
                span.SetTag("bucket", mBucketName);

                // With the "/" delimiter only objects directly under the prefix are listed, so
                // objects in deeper slash-separated levels are not returned or deleted here.
                IAsyncEnumerable<string> files = ListObjectsAsync(folderPath, cancellationToken);
                await foreach (string file in files)
                {
                    // Deletes run one at a time, so a failure part way through ends the loop and
                    // leaves the earlier deletions in place.
                    await mClient.DeleteObjectAsync(mBucketName, file, null, cancellationToken);
                }

                span.SetTag(Datadog.Trace.Tags.HttpStatusCode, "200");
            }
        }

        async Task<List<string>> IBackupStorage.ListDirectoriesAsync(
            CancellationToken cancellationToken)
        {
            using (var scope = Tracer.Instance.StartActive("google.list-directories-request", serviceName: "backup.http-client", startTime: DateTime.UtcNow))
            {
                var span = scope.Span;
                var mRemoteOrgKeyBase = mRemoteBasePath;

                span.Type = SpanTypes.Http;
                span.ResourceName = $"LIST {mRemoteOrgKeyBase}";
                span.SetTag(Datadog.Trace.Tags.HttpMethod, "GET");
                span.SetTag("key", mRemoteOrgKeyBase);
                span.SetTag("bucket", mBucketName);

                // Collects the common prefixes one level below the base path, which act as the
                // backup directory names.
                var backupDirectories =
                    await ListPrefixesAsync(mRemoteOrgKeyBase, cancellationToken);

                span.SetTag(Datadog.Trace.Tags.HttpStatusCode, "200");

                // Each result keeps only the part after the base path and has every slash removed,
                // so a base of "base/" and a prefix of "base/bk1/" give "bk1".
                return backupDirectories
                    .Where(s => s.StartsWith(mRemoteBasePath))
                    .Select(s => s.Substring(mRemoteBasePath.Length).Replace("/", string.Empty))
                    .ToList();
            }
        }

        async Task<bool> IBackupStorage.FileExists(
            string relativePath,
            CancellationToken cancellationToken)
        {
            using (var scope = Tracer.Instance.StartActive("google.file-exist-request", serviceName: "backup.http-client", startTime: DateTime.UtcNow))
            {
                var span = scope.Span;
                var blobName = mRemoteBasePath + relativePath;

                span.Type = SpanTypes.Http;
                span.ResourceName = $"HEAD {blobName}";
                span.SetTag("http.method", "HEAD");
                span.SetTag("key", blobName);
                span.SetTag("bucket", mBucketName);

                // A missing object yields false instead of an exception, because BlobExistsAsync
                // turns only a 404 into false.
                var fileExist =
                    await BlobExistsAsync(
                        mClient,
                        mBucketName,
                        blobName,
                        cancellationToken);

                span.SetTag(Datadog.Trace.Tags.HttpStatusCode, "200");

                return fileExist;
            }
        }

        /// <summary>
        /// Static, so it depends only on its arguments and not on instance fields.
        /// </summary>
        static async Task UploadToGoogleAsync(
            StorageClient storageClient,
            Stream localFile,
            string bucketName,
            string remotePath,
            IUploadNotifier uploadNotifier,
            CancellationToken cancellationToken)
        {
            // BytesSent is the running total of bytes sent, not a delta. Progress<T> posts each
            // callback to the captured synchronization context or the thread pool, so the notifier
            // may be called asynchronously.
            var progressReporter = new Progress<Google.Apis.Upload.IUploadProgress>((Google.Apis.Upload.IUploadProgress progress) =>
            {
                uploadNotifier.BytesUploaded(progress.BytesSent);
            });

            using (var scope = Tracer.Instance.StartActive("google.upload-request", serviceName: "backup.http-client", startTime: DateTime.UtcNow))
            {
                var span = scope.Span;

                span.Type = SpanTypes.Http;
                span.ResourceName = $"PUT {remotePath}";
                span.SetTag(Datadog.Trace.Tags.HttpMethod, "PUT");
                span.SetTag("key", remotePath);
                span.SetTag("bucket", bucketName);
                span.SetTag("contentType", CONTENT_TYPE);
                // Reading Length requires a seekable stream, and a non-seekable one throws before
                // any upload starts.
                span.SetTag("size", localFile.Length.ToString());

                // Every object is stored with the same binary content type, and the progress
                // reporter is given to the library's resumable upload.
                Google.Apis.Storage.v1.Data.Object result =
                    await storageClient.UploadObjectAsync(
                        bucketName,
                        remotePath,
                        CONTENT_TYPE,
                        localFile,
                        null,
                        cancellationToken,
                        progressReporter);

                span.SetTag(Datadog.Trace.Tags.HttpStatusCode, "200");
            }
        }

        /// <summary>
        /// Lets callers enumerate names lazily, and EnumeratorCancellation also passes in a token
        /// supplied through WithCancellation.
        /// </summary>
        async IAsyncEnumerable<string> ListObjectsAsync(
            string prefix,
            [EnumeratorCancellation] CancellationToken cancelToken)
        {
            var objects = mClient.ListObjectsAsync(mBucketName, prefix, new ListObjectsOptions { Delimiter = "/" });

            await using (var enumerator = objects.GetAsyncEnumerator(cancelToken))
            {
                while (await enumerator.MoveNextAsync())
                {
                    // Yields the full object name, prefix included, which DeleteDirectoryAsync
                    // passes straight to DeleteObjectAsync.
                    yield return enumerator.Current.Name;
                }
            }
        }

        async Task<List<string>> ListPrefixesAsync(
            string prefix,
            CancellationToken cancelToken)
        {
            List<string> prefixes = new List<string>();
            // Raw responses expose each page's Prefixes list of common prefixes, which the
            // object-only enumeration would not give.
            var responses = mClient.ListObjectsAsync(mBucketName, prefix, new ListObjectsOptions { Delimiter = "/" }).AsRawResponses();
            await using (var enumerator = responses.GetAsyncEnumerator(cancelToken))
            {
                while (await enumerator.MoveNextAsync())
                {
                    // A page with no common prefixes may leave Prefixes null, so it is skipped
                    // rather than added.
                    if (enumerator.Current.Prefixes != null)
                        prefixes.AddRange(enumerator.Current.Prefixes);
                }
            }
            return prefixes;
        }

        /// <summary>
        /// Only a 404 means "missing"; any other API error propagates.
        /// </summary>
        static async Task<bool> BlobExistsAsync(
            StorageClient client,
            string bucketName,
            string blobName,
            CancellationToken cancellationToken)
        {
            try
            {
                await client.GetObjectAsync(bucketName, blobName, null, cancellationToken);
                return true;
            }
            catch (global::Google.GoogleApiException ex)
            {
                // A bare throw rethrows the original exception with its stack trace for any status
                // other than 404.
                if (ex.Error.Code != (int)System.Net.HttpStatusCode.NotFound)
                    throw;
                return false;
            }
        }

        readonly StorageClient mClient;
        readonly string mBucketName;
        /// <summary>
        /// Object-name prefix shared by all operations of this instance, fixed per server,
        /// organization and repository.
        /// </summary>
        readonly string mRemoteBasePath;

        /// <summary>
        /// Content type given to every uploaded object.
        /// </summary>
        const string CONTENT_TYPE = "application/octet-stream";
    }
}
