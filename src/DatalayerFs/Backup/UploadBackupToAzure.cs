/*
 * Stores and manages a single repository's backup files as blobs in Azure Blob Storage,
 * implementing the backup storage interface used by the repository backup code. The constructor
 * builds one service client and one organization container client and computes the repository's
 * blob-name prefix, all of which later operations share. Each operation turns a relative path into
 * a full blob name by appending it to that prefix, then runs the Azure call inside a Datadog span
 * tagged like an HTTP request. Directory deletion lists every blob under the directory and removes
 * them in one batch request, and upload progress is passed to the caller's notifier through a
 * small progress adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;

using Codice.CM.Common;

using Datadog.Trace;

using DatalayerFs.Cloud.Azure;

namespace DatalayerFs.Backup
{
    class UploadBackupToAzure : RepositoryBackup.IBackupStorage
    {
        /// <summary>
        /// Builds the clients once per instance, so every later call reuses the same connection
        /// settings, container and repository prefix.
        /// </summary>
        internal UploadBackupToAzure(
            string storageConnectionString,
            string serverId,
            uint orgId,
            RepId repId
        )
        {
            mBlobServiceClient = BuildAzureClient.Build(storageConnectionString);
            mBlobContainerClient = AzureOrganizationContainerClient
                .Get(serverId, orgId, mBlobServiceClient);
            mRemoteBasePath = AzureBlobKey.GetRepositoryBackupPrefix(repId);
        }

        async Task RepositoryBackup.IBackupStorage.UploadFileAsync(
            Stream file,
            string relativePath,
            RepositoryBackup.IUploadNotifier uploadNotifier,
            CancellationToken cancellationToken
        )
        {
            // The relative path is appended with no separator added, so any separator must already
            // be part of the prefix or the path.
            string blobName = mRemoteBasePath + relativePath;

            BlockBlobClient blockBlobClient = mBlobContainerClient.GetBlockBlobClient(blobName);

            using Scope scope = Tracer.Instance.StartActive(
                "azure.upload-request", serviceName: "backup.http-client",
                startTime: DateTime.UtcNow);

            scope.Span.Type = "http";
            scope.Span.ResourceName = string.Format("PUT {0}", blobName);

            scope.Span.SetTag("blobName", blobName);
            // Reading Length requires a seekable stream, since non-seekable streams throw on this
            // property.
            scope.Span.SetTag("size", file.Length.ToString());
            scope.Span.SetTag("http.method", "PUT");

            // The progress handler forwards the SDK's byte counts to the notifier while the upload
            // runs.
            var operationResult = await blockBlobClient.UploadAsync(
                    file,
                    progressHandler: new UploadProgressHandler(uploadNotifier),
                    cancellationToken: cancellationToken
                );

            scope.Span.SetTag(
                "http.status_code",
                operationResult.GetRawResponse().Status.ToString()
            );
        }

        async Task RepositoryBackup.IBackupStorage.DeleteFileAsync(
            string relativePath,
            CancellationToken cancellationToken
        )
        {
            using Scope scope = Tracer.Instance.StartActive(
                "azure.delete-file-request", serviceName: "backup.http-client",
                startTime: DateTime.UtcNow);

            string blobName = mRemoteBasePath + relativePath;

            scope.Span.Type = "http";
            scope.Span.ResourceName = string.Format("DELETE {0}", blobName);

            scope.Span.SetTag("blobName", blobName);
            scope.Span.SetTag("http.method", "DELETE");

            BlockBlobClient blockBlobClient = mBlobContainerClient.GetBlockBlobClient(blobName);

            var operationResult = await blockBlobClient.DeleteAsync(
                    cancellationToken: cancellationToken
                );

            // DeleteAsync returns the raw response, so its status is read directly, unlike the
            // upload result, which is unwrapped through GetRawResponse.
            scope.Span.SetTag("http.status_code", operationResult.Status.ToString());
        }

        async Task RepositoryBackup.IBackupStorage.DeleteDirectoryAsync(
            string relativePath,
            CancellationToken cancellationToken
        )
        {
            using Scope scope = Tracer.Instance.StartActive(
                "azure.delete-dir-request", serviceName: "backup.http-client",
                startTime: DateTime.UtcNow);

            string blobName = mRemoteBasePath + relativePath;

            scope.Span.Type = "http";
            scope.Span.ResourceName = string.Format("DELETE dir {0}", blobName);

            scope.Span.SetTag("blobName", blobName);
            scope.Span.SetTag("http.method", "DELETE");

            // The trailing slash limits the listing to blobs inside the directory, so a sibling
            // such as "ab" is not matched when deleting "a".
            var blobUris = await GetAllBlobUrisAsync(
                    mBlobContainerClient,
                    blobName + "/",
                    cancellationToken
                );

            BlobBatchClient blobBatchClient = mBlobServiceClient.GetBlobBatchClient();

            // A single batch request deletes every listed blob, and IncludeSnapshots also removes
            // each blob's snapshots, so that blobs with snapshots can be deleted too.
            Response[] _ = await blobBatchClient.DeleteBlobsAsync(
                blobUris,
                Azure.Storage.Blobs.Models.DeleteSnapshotsOption.IncludeSnapshots,
                cancellationToken
            );

            // Azure responses are supposed to be ok.
            // If they aren't, let's just capture a successful response.
            scope.Span.SetTag("http.status_code", "200");
        }

        async Task<List<string>> RepositoryBackup.IBackupStorage.ListDirectoriesAsync(
            CancellationToken cancellationToken
        )
        {
            using Scope scope = Tracer.Instance.StartActive(
                        "azure.list-directories-request", serviceName: "backup.http-client",
                        startTime: DateTime.UtcNow
                    );

            scope.Span.Type = "http";
            scope.Span.ResourceName = string.Format("LIST {0}", mRemoteBasePath);

            scope.Span.SetTag("blobName", mRemoteBasePath);
            scope.Span.SetTag("http.method", "GET");

            List<string> directoriesOnly = new List<string>();

            // Listing by hierarchy with "/" as delimiter returns the first path level below the
            // base path as virtual directory prefixes, not every nested blob.
            var blobsByHierarchy = mBlobContainerClient.GetBlobsByHierarchyAsync(
                delimiter: "/",
                prefix: mRemoteBasePath,
                cancellationToken: cancellationToken);

            await foreach (var blobs in blobsByHierarchy.AsPages())
            {
                foreach (var blob in blobs.Values)
                {
                    string prefix = blob.Prefix;
                    // The base path is stripped and every "/" is removed, so with a base path "p/"
                    // the prefix "p/x/" becomes "x".
                    if (prefix.StartsWith(mRemoteBasePath))
                        directoriesOnly.Add(prefix.Substring(mRemoteBasePath.Length).
                                                  Replace("/", string.Empty));
                }
            }

            scope.Span.SetTag("http.status_code", "200");

            return directoriesOnly;
        }

        async Task<bool> RepositoryBackup.IBackupStorage.FileExists(
            string relativePath,
            CancellationToken cancellationToken
        )
        {
            using Scope scope = Tracer.Instance.StartActive(
                "azure.file-exists-request", serviceName: "backup.http-client",
                startTime: DateTime.UtcNow);

            string blobName = mRemoteBasePath + relativePath;

            scope.Span.Type = "http";
            scope.Span.ResourceName = string.Format("EXISTS {0}", blobName);

            scope.Span.SetTag("blobName", blobName);
            scope.Span.SetTag("http.method", "GET");

            BlockBlobClient blockBlobClient = mBlobContainerClient.GetBlockBlobClient(blobName);

            // ExistsAsync reports absence as false, so a missing blob is a normal result here, not
            // an error.
            bool fileExists = await blockBlobClient.ExistsAsync(cancellationToken);

            scope.Span.SetTag("http.status_code", "200");

            return fileExists;
        }

        /// <summary>
        /// Walks every page of a flat listing under the prefix and turns each blob name into its
        /// full URI, which the batch delete call requires instead of names.
        /// </summary>
        static async Task<List<Uri>> GetAllBlobUrisAsync(
            BlobContainerClient blobContainerClient,
            string prefix,
            CancellationToken cancellationToken
        )
        {
            var blobUris = new List<Uri>();
            var resultSegment = blobContainerClient.GetBlobsAsync(
                    prefix: prefix,
                    cancellationToken: cancellationToken
                ).AsPages();

            await foreach (var blobPage in resultSegment)
            {
                foreach (var blobItem in blobPage.Values)
                {
                    var blobClient = blobContainerClient.GetBlobClient(blobItem.Name);
                    blobUris.Add(blobClient.Uri);
                }
            }

            return blobUris;
        }

        /// <summary>
        /// Adapts the SDK's IProgress&lt;long&gt; callback to the backup notifier, passing each
        /// reported value through unchanged.
        /// </summary>
        private class UploadProgressHandler : IProgress<long>
        {
            private RepositoryBackup.IUploadNotifier mUploadNotifier;

            internal UploadProgressHandler(RepositoryBackup.IUploadNotifier uploadNotifier)
            {
                mUploadNotifier = uploadNotifier;
            }

            void IProgress<long>.Report(long value)
            {
                mUploadNotifier.BytesUploaded(value);
            }
        }

        /// <summary>
        /// Kept for creating the batch client; per-blob operations go through the container client
        /// instead.
        /// </summary>
        private readonly BlobServiceClient mBlobServiceClient;
        private readonly BlobContainerClient mBlobContainerClient;
        /// <summary>
        /// The repository's blob-name prefix, prepended to every relative path and used as the
        /// listing prefix for directories.
        /// </summary>
        private readonly string mRemoteBasePath;
    }
}
