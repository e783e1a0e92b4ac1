/*
 * Removes blobs from an organization's Azure container and reports how many bytes were freed. Each
 * byte-counting entry point resolves the container, builds a key prefix for a repository, its
 * revisions or its backups, and passes it to DeleteBlobsWithPrefix. That method lists every blob
 * under the prefix and starts one throttled delete per blob. The SemaphoreSlim given at
 * construction caps concurrent deletes across all calls sharing it. The synchronous interface
 * methods block on the async work and sum the per-blob byte counts, while deleting an organization
 * drops the whole container.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Codice.CM.Common;

namespace DatalayerFs.Cloud.Azure
{
    internal class DeleteFromAzure : IDeleteFromCloud
    {
        internal DeleteFromAzure(
            string serverId,
            SemaphoreSlim throttle,
            BlobServiceClient client)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = client;
        }

        /// <summary>
        /// Starts the prefix deletions for all revisions at once and then blocks. An empty set
        /// creates no tasks and returns 0. GetAwaiter().GetResult() rethrows the failure unwrapped
        /// rather than as an AggregateException.
        /// </summary>
        ulong IDeleteFromCloud.Revisions(uint orgId, RepId repId, HashSet<long> revIds)
        {
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);
            string repPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

            Task<ulong>[] tasks = new Task<ulong>[revIds.Count];

            int i = 0;
            foreach (long revId in revIds)
            {
                string revPrefix = AzureBlobKey.GetRevisionSegmentsPrefix(repPrefix, revId);

                tasks[i++] = DeleteBlobsWithPrefix(revPrefix, mThrottle, containerClient);
            }

            ulong[] deletedBlobsBytes = Task.WhenAll(tasks).GetAwaiter().GetResult();

            ulong totalBytesDeleted = 0;
            foreach (ulong bytes in deletedBlobsBytes)
            {
                totalBytesDeleted += bytes;
            }

            return totalBytesDeleted;
        }

        /// <summary>
        /// Deleting the container removes every blob of the organization at once, so no byte count
        /// is computed.
        /// </summary>
        void IDeleteFromCloud.Organization(uint orgId)
        {
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);

            containerClient.DeleteAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// This is the same repository prefix that Revisions builds its per-revision prefixes from,
        /// so one pass removes the segments of all revisions.
        /// </summary>
        ulong IDeleteFromCloud.RepositoryRevisionData(uint orgId, RepId repId)
        {
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);

            string repPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

            Task<ulong> task = DeleteBlobsWithPrefix(repPrefix, mThrottle, containerClient);

            return task.GetAwaiter().GetResult();
        }

        ulong IDeleteFromCloud.RepositoryBackups(uint orgId, RepId repId)
        {
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);

            string backupPrefix = AzureBlobKey.GetRepositoryBackupPrefix(repId);

            Task<ulong> task = DeleteBlobsWithPrefix(backupPrefix, mThrottle, containerClient);

            return task.GetAwaiter().GetResult();
        }

        static async Task<ulong> DeleteBlobsWithPrefix(
            string repPrefix,
            SemaphoreSlim throttle,
            BlobContainerClient containerClient)
        {
            ulong deletedBytes = 0;

            List<Task<ulong>> deleteTasks = new List<Task<ulong>>();

            // Only the delete calls take the semaphore; listing is not throttled, and every delete
            // task for the prefix is created before any is awaited.
            await foreach (BlobItem blob in containerClient.GetBlobsAsync(BlobTraits.None, BlobStates.None, repPrefix, CancellationToken.None))
            {
                deleteTasks.Add(DeleteSingleBlobAsync(blob, throttle, containerClient));
            }

            ulong[] deletedBlobsBytes = await Task.WhenAll(deleteTasks);

            foreach (ulong blobDeletedBytes in deletedBlobsBytes)
            {
                deletedBytes += blobDeletedBytes;
            }

            return deletedBytes;
        }

        static async Task<ulong> DeleteSingleBlobAsync(
            BlobItem blob,
            SemaphoreSlim throttle,
            BlobContainerClient containerClient)
        {
            await throttle.WaitAsync();
            try
            {
                // A blob already gone, for example after an overlapping deletion of the same
                // prefix, returns false and counts 0 bytes, so it is not counted twice.
                Response<bool> isExistsResult =
                    await containerClient.DeleteBlobIfExistsAsync(blob.Name, DeleteSnapshotsOption.IncludeSnapshots);

                if (!isExistsResult.Value)
                    return 0;

                return ((ulong)blob.Properties.ContentLength.Value) + BlobMetadata.GetBlobMetadataSize((ushort)blob.Name.Length);
            }
            finally
            {
                // Releasing in finally keeps a failed delete from permanently holding a slot of
                // the shared throttle.
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly SemaphoreSlim mThrottle;
        readonly BlobServiceClient mClient;
    }
}
