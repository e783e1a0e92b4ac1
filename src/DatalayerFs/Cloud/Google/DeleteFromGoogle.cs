/*
 * Deletes stored blobs from a Google Cloud Storage bucket by key prefix, for a set of revisions, a
 * whole organization, a repository's blob folder or its backup folder. Each entry point builds a
 * prefix from the server id, organization and repository, then runs DeleteBlobsWithPrefix, which
 * lists the matching objects and starts one delete per object. All deletes share the semaphore
 * passed to the constructor, which caps how many requests are in flight across every holder of
 * that semaphore. The entry points block until their deletions finish and, except for
 * Organization, return the bytes freed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;

using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;

namespace DatalayerFs.Cloud.Google
{
    internal partial class DeleteFromGoogle : IDeleteFromCloud
    {
        public DeleteFromGoogle(
            string serverId, string bucketName, SemaphoreSlim throttle, StorageClient client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mClient = client;
            mThrottle = throttle;
        }

        /// <summary>
        /// Starts one prefix delete per revision id at once and sums their freed bytes; an empty
        /// set yields zero tasks and a result of 0.
        /// </summary>
        UInt64 IDeleteFromCloud.Revisions(
            uint orgId,
            RepId repId,
            HashSet<long> revIds)
        {
            string revisionsBlobsPrefix =
                    GoogleBlobKey.GetRepBlobsFolderPrefix(
                        mServerId, orgId, repId);

            Task<UInt64>[] deleteTasks = new Task<UInt64>[revIds.Count];
            int i = 0;

            foreach (long revId in revIds)
            {
                deleteTasks[i++] = DeleteBlobsWithPrefix(
                GoogleBlobKey.GetRevisionSegmentsPrefix(
                    revisionsBlobsPrefix, revId),
                    mBucketName,
                    mThrottle,
                    mClient);
            }

            // Blocks until every revision's deletion ends; if any task fails, WaitAll throws an
            // AggregateException after the rest have finished, so the sum below is not reached.
            Task.WaitAll(deleteTasks);

            ulong freeSpace = 0;
            foreach (Task<UInt64> task in deleteTasks)
                freeSpace += task.Result;

            return freeSpace;
        }

        void IDeleteFromCloud.Organization(uint orgId)
        {
            // The freed byte count is awaited but discarded here.
            DeleteBlobsWithPrefix(GoogleBlobKey.GetOrganizationPrefix(mServerId, orgId),
               mBucketName, mThrottle, mClient).GetAwaiter().GetResult();
        }

        ulong IDeleteFromCloud.RepositoryRevisionData(
            uint orgId,
            RepId repId)
        {
            string repBlobPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                    mServerId, orgId, repId);

            Task<ulong> glDelete = DeleteBlobsWithPrefix(
                repBlobPrefix, mBucketName,
                mThrottle,
                mClient);

            return glDelete.GetAwaiter().GetResult();
        }

        ulong IDeleteFromCloud.RepositoryBackups(
            uint orgId, RepId repId)
        {
            string backupPrefix = GoogleBlobKey.GetRepBackupsFolderPrefix(
                mServerId, orgId, repId);

            Task<ulong> glDelete = DeleteBlobsWithPrefix(
                backupPrefix, mBucketName,
                mThrottle,
                mClient);

            return glDelete.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Lists every object under the prefix and deletes them all at once, each under the
        /// throttle; returns the bytes freed.
        /// </summary>
        static async Task<ulong> DeleteBlobsWithPrefix(
            string prefix,
            string bucketName,
            SemaphoreSlim throttle,
            StorageClient client)
        {
            // Each delete is started as soon as its object is listed, so listing and deleting
            // overlap; the semaphore, not this loop, limits how many run.
            List<Task<ulong>> deleteTasks = new List<Task<ulong>>();

            await foreach (global::Google.Apis.Storage.v1.Data.Object googleObject in
                client.ListObjectsAsync(bucketName, prefix))
            {
                deleteTasks.Add(DeleteObjectAsync(googleObject, bucketName, throttle, client));
            }

            ulong deletedBytes = 0;
            foreach (ulong objectBytes in await Task.WhenAll(deleteTasks))
                deletedBytes += objectBytes;

            return deletedBytes;
        }

        static async Task<ulong> DeleteObjectAsync(
            global::Google.Apis.Storage.v1.Data.Object googleObject,
            string bucketName,
            SemaphoreSlim throttle,
            StorageClient client)
        {
            await throttle.WaitAsync();

            try
            {
                await client.DeleteObjectAsync(
                    bucketName, googleObject.Name);

                // Freed space counts the object's data size plus a metadata size computed from the
                // length of its name.
                return googleObject.Size.Value +
                    BlobMetadata.GetBlobMetadataSize(
                        (ushort)googleObject.Name.Length);
            }
            finally
            {
                // Released in finally so a failed delete still frees its slot for the other tasks
                // sharing the semaphore.
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly string mBucketName;

        readonly StorageClient mClient;
        readonly SemaphoreSlim mThrottle;
    }
}
