/*
 * Checks which revisions or revision segments already exist in an S3 bucket. Both lookups build
 * the repository's blobs prefix, start one metadata request per item under the shared semaphore,
 * wait for all of them and keep the items whose request found an object; results are matched back
 * to inputs by array index.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Amazon.S3;
using Amazon.S3.Model;

using Codice.CM.Common;
using Codice.CM.Data;

namespace DatalayerFs.Cloud.S3
{
    internal class ExistsOnS3 : IExistOnCloud
    {
        internal ExistsOnS3(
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
        /// A revision counts as present when its segment 0 object exists, for example the prefix
        /// plus '42_0' for revision 42; its other segments are not checked.
        /// </summary>
        HashSet<long> IExistOnCloud.GetExistingRevisions(uint orgId, RepId repId, IList<long> revIds)
        {
            string prefix = S3BlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            Task<bool>[] tasks = new Task<bool>[revIds.Count];
            for (int i = 0; i < revIds.Count; ++i)
            {
                tasks[i] = ExistsAsync(
                    revIds[i], 0, prefix, mBucketName,
                    mThrottle, mClient);
            }
            // If any request fails with an error other than not-found, WaitAll throws an
            // AggregateException and no set is returned.
            Task.WaitAll(tasks);

            HashSet<long> result = new HashSet<long>();

            // tasks[i] was built from revIds[i], so the same index recovers the revision;
            // duplicate ids collapse into one set entry.
            for (int i = 0; i < tasks.Length; ++i)
            {
                if (tasks[i].Result)
                    result.Add(revIds[i]);
            }

            return result;
        }

        /// <summary>
        /// Same pattern as GetExistingRevisions, but each item carries its own segment, so every
        /// listed segment is checked individually.
        /// </summary>
        HashSet<DataObjIdPlusSegment> IExistOnCloud.GetExistingSegments(
            uint orgId, RepId repId, IList<DataObjIdPlusSegment> fileDatas)
        {
            string prefix = S3BlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            Task<bool>[] tasks = new Task<bool>[fileDatas.Count];
            for (int i = 0; i < fileDatas.Count; ++i)
            {
                DataObjIdPlusSegment objSegment = fileDatas[i];

                tasks[i] = ExistsAsync(
                    objSegment.ObjId,
                    objSegment.Segment,
                    prefix,
                    mBucketName,
                    mThrottle,
                    mClient);
            }
            Task.WaitAll(tasks);

            HashSet<DataObjIdPlusSegment> result = new HashSet<DataObjIdPlusSegment>();

            for (int i = 0; i < tasks.Length; ++i)
            {
                if (tasks[i].Result)
                    result.Add(fileDatas[i]);
            }

            return result;
        }

        static async Task<bool> ExistsAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            string bucket,
            SemaphoreSlim throttle,
            AmazonS3Client s3Client)
        {
            await throttle.WaitAsync();

            try
            {
                // Only the object's metadata is requested, so existence is tested without
                // downloading data; a missing object, key or bucket means false and any other S3
                // error is rethrown.
                GetObjectMetadataRequest request = new GetObjectMetadataRequest();
                request.BucketName = bucket;
                request.Key = blobsPrefix + S3BlobKey.GetBlobName(revId, segment);

                await s3Client.GetObjectMetadataAsync(request);
                return true;
            }
            catch (Amazon.S3.AmazonS3Exception ex)
            {
                if (IsS3NotFoundError.Check(ex))
                    return false;
                throw;
            }
            finally
            {
                // Released in finally so the slot is returned on success, on false and on rethrow
                // alike.
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly AmazonS3Client mClient;
        readonly SemaphoreSlim mThrottle;
        readonly string mBucketName;
    }
}
