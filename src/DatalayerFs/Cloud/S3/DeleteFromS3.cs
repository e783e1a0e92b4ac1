/*
 * Deletes blobs from an S3 bucket by key prefix (per revision, per organization, per repository's
 * blob and backup folders) and reports how many bytes were removed. Each public entry point builds
 * a prefix through S3BlobKey and blocks on DeleteAllObjectsByPrefix, which pages through the
 * listing, counts sizes and sends batched delete requests. Every list and delete call takes one
 * slot of the shared semaphore, so concurrency is bounded across all callers sharing it. Failures
 * never propagate: they are logged, including per-key delete errors, and the size methods then
 * return 0.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.S3
{
    internal class DeleteFromS3 : IDeleteFromCloud
    {
        internal DeleteFromS3(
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

        /// <summary>
        /// Starts one prefix deletion per segment prefix of the given revisions and waits for all
        /// of them. WhenAll enumerates the lazy Select once, so all deletions begin together and
        /// are limited only by the throttle.
        /// </summary>
        ulong IDeleteFromCloud.Revisions(uint orgId, RepId repId, HashSet<long> revIds)
        {
            ulong size = 0;

            try
            {
                IEnumerable<Task<ulong>> tasks = S3BlobKey.GetSegmentsPrefixes(
                        mServerId, orgId, repId, revIds).Select((string prefix) =>
                    {
                        return DeleteAllObjectsByPrefix(
                            prefix, mBucketName, mThrottle, mClient);
                    });

                // If any prefix task fails, this throws before the summing loop runs, so the
                // method returns 0 even though other prefixes may already have been deleted.
                ulong[] deletedSizes = Task.WhenAll(tasks).GetAwaiter().GetResult();

                foreach (ulong deletedSize in deletedSizes)
                    size += deletedSize;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return size;
        }

        /// <summary>
        /// Removes everything under the organization prefix; the deleted size is computed but
        /// discarded.
        /// </summary>
        void IDeleteFromCloud.Organization(
            uint orgId)
        {
            try
            {
                DeleteAllObjectsByPrefix(
                    S3BlobKey.GetOrganizationPrefix(
                        mServerId, orgId),
                    mBucketName,
                    mThrottle,
                    mClient).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        ulong IDeleteFromCloud.RepositoryRevisionData(
            uint orgId,
            RepId repId)
        {
            try
            {
                return DeleteAllObjectsByPrefix(
                    S3BlobKey.GetRepBlobsFolderPrefix(
                        mServerId, orgId, repId),
                    mBucketName,
                    mThrottle,
                    mClient).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return 0;
        }

        ulong IDeleteFromCloud.RepositoryBackups(
            uint orgId,
            RepId repId)
        {
            try
            {
                return DeleteAllObjectsByPrefix(
                    S3BlobKey.GetRepBackupFolderPrefix(
                        mServerId, orgId, repId),
                    mBucketName,
                    mThrottle,
                    mClient).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return 0;
        }

        /// <summary>
        /// Lists the prefix one page at a time and sums each object's size plus its metadata size.
        /// Each page's keys are split into batches and their delete tasks start without being
        /// awaited, so deletes of earlier pages overlap the listing of later ones. Everything is
        /// awaited at the end, and any failed batch surfaces from the final WhenAll.
        /// </summary>
        static async Task<ulong> DeleteAllObjectsByPrefix(
            string prefix,
            string bucket,
            SemaphoreSlim throttle,
            AmazonS3Client client)
        {
            List<Task> tasks = new List<Task>();
            string continuationToken = null;
            ulong size = 0;

            do
            {
                ListObjectsRequest listObjectsRequest = new ListObjectsRequest();
                listObjectsRequest.BucketName = bucket;
                listObjectsRequest.Prefix = prefix;
                // Null on the first pass; afterwards the NextMarker of the previous page, so
                // listing resumes after the last key already seen.
                listObjectsRequest.Marker = continuationToken;

                ListObjectsResponse response = null;
                // The throttle is held only for the list call itself, so it is free again before
                // the delete batches for this page try to acquire it.
                await throttle.WaitAsync();
                try
                {
                    response = await client.ListObjectsAsync(listObjectsRequest);
                }
                finally
                {
                    throttle.Release();
                }

                // The metadata size is derived from the key length cast to UInt16, and counted so
                // that the total reflects metadata as well as object content.
                size += (ulong)response.S3Objects.Sum(
                    (S3Object o) =>
                        o.Size + BlobMetadata.GetBlobMetadataSize(
                            (UInt16)o.Key.Length));

                IEnumerable<KeyVersion> keysToDelete = response.S3Objects.Select((S3Object o) => new KeyVersion { Key = o.Key });

                // For example, a page of 2500 keys yields batches of 1000, 1000 and 500, sent as
                // three concurrent DeleteObjects requests.
                IEnumerable<IEnumerable<KeyVersion>> deletionBatches =
                    SplitKeys.InChunks(keysToDelete, S3_DELETE_REQUEST_LIMIT);

                tasks.Add(
                    Task.WhenAll(deletionBatches.Select(
                        (IEnumerable<KeyVersion> o) =>
                            DeleteObjects(
                                o,
                                bucket,
                                throttle,
                                client))));

                // A null marker ends the loop; an empty page adds nothing to the size and an empty
                // batch set.
                continuationToken = response.NextMarker;
            }
            while (continuationToken != null);

            await Task.WhenAll(tasks);

            return size;
        }

        /// <summary>
        /// Sends one multi-object delete for up to S3_DELETE_REQUEST_LIMIT keys while holding one
        /// throttle slot. Quiet mode makes the response report only the keys that failed.
        /// </summary>
        static async Task DeleteObjects(
            IEnumerable<KeyVersion> keysToDelete,
            string bucket,
            SemaphoreSlim throttle,
            AmazonS3Client s3Client)
        {
            await throttle.WaitAsync();

            try
            {
                DeleteObjectsRequest deleteKeysRequest =
                    new DeleteObjectsRequest
                    {
                        BucketName = bucket,
                        Objects = keysToDelete.ToList(),
                        Quiet = true
                    };

                await s3Client.DeleteObjectsAsync(deleteKeysRequest);
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Flattens aggregates so nested failures are each logged with a running index. For
        /// DeleteObjectsException the per-key errors are also logged; when it arrives unwrapped,
        /// only those per-key errors are logged, without its message or stack trace.
        /// </summary>
        static void LogException(Exception ex)
        {
            AggregateException aex = ex as AggregateException;
            if (aex != null)
            {
                int counter = 0;
                foreach (Exception innerEx in aex.Flatten().InnerExceptions)
                {
                    mLog.ErrorFormat(
                        "Exception {0} ({1}) - Message: {2}", counter++, innerEx.GetType(), innerEx.Message);
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}", Environment.NewLine, innerEx.StackTrace);

                    DeleteObjectsException delEx = innerEx as DeleteObjectsException;
                    if (delEx != null)
                        LogDeleteErrors(delEx.Response.DeleteErrors);
                }

                return;
            }

            DeleteObjectsException deleteEx = ex as DeleteObjectsException;
            if (deleteEx != null)
            {
                LogDeleteErrors(deleteEx.Response.DeleteErrors);
                return;
            }

            mLog.ErrorFormat("{0}: {1}", ex.GetType(), ex.Message);
            mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
        }

        static void LogDeleteErrors(List<DeleteError> deleteErrors)
        {
            foreach (DeleteError deleteError in deleteErrors)
                mLog.ErrorFormat(
                    "Could not delete blob with key '{1}' from S3:{0}  " +
                    "Code: {2}{0}  Message: '{3}'",
                    Environment.NewLine, deleteError.Key, deleteError.Code, deleteError.Message);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        readonly string mServerId;
        readonly string mBucketName;
        readonly AmazonS3Client mClient;
        /// <summary>
        /// Shared with other S3 operations given the same instance; it caps how many S3 requests
        /// are in flight at once.
        /// </summary>
        readonly SemaphoreSlim mThrottle;

        const int S3_DELETE_REQUEST_LIMIT = 1000; // 1000 is the maximum allowed by S3
    }
}
