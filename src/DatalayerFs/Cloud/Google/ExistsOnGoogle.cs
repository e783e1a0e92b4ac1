/*
 * Checks which revisions or revision segments already have a blob in a Google Cloud Storage
 * bucket. Both interface methods build the repository's blob folder prefix once and start one
 * ExistsAsync request per input item. They then block until all requests finish and return the
 * inputs whose request found an object. The semaphore passed in is shared by all requests, so it
 * caps how many lookups run at once. A not-found answer means absent, while any other API error
 * fails the whole call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

using Google;
using Google.Cloud.Storage.V1;

namespace DatalayerFs.Cloud.Google
{
    internal class ExistsOnGoogle : IExistOnCloud
    {
        public ExistsOnGoogle(
            string serverId,
            string bucketName,
            SemaphoreSlim throttle,
            StorageClient client)
        {
            mServerId = serverId;
            mBucketName = bucketName;
            mClient = client;
            mThrottle = throttle;
        }

        HashSet<long> IExistOnCloud.GetExistingRevisions(
            uint orgId,
            RepId repId,
            IList<long> revIds)
        {
            string repFolderPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            // Task i belongs to revIds[i], so the result loop can map answers back by index; an
            // empty list yields an empty set.
            Task<bool>[] tasks = new Task<bool>[revIds.Count];

            for (int i = 0; i < revIds.Count; i++)
            {
                // Revisions are checked as segment 0, so revision 42 is looked up as the blob
                // named 42_0 under the prefix.
                tasks[i] = ExistsAsync(
                    revIds[i], NO_SEGMENT, repFolderPrefix, mBucketName,
                    mThrottle, mClient);
            }

            // Any error other than not-found, from any task, is rethrown here wrapped in an
            // AggregateException, and no partial result is returned.
            Task.WaitAll(tasks);

            // Duplicate ids in the input collapse into one entry.
            HashSet<long> result = new HashSet<long>();

            for (int i = 0; i < tasks.Length; i++)
            {
                if (tasks[i].Result)
                    result.Add(revIds[i]);
            }

            return result;
        }

        HashSet<DataObjIdPlusSegment> IExistOnCloud.GetExistingSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas)
        {
            string repFolderPrefix = GoogleBlobKey.GetRepBlobsFolderPrefix(
                mServerId, orgId, repId);

            Task<bool>[] tasks = new Task<bool>[fileDatas.Count];

            for (int i = 0; i < fileDatas.Count; i++)
            {
                DataObjIdPlusSegment fileData = fileDatas[i];

                tasks[i] = ExistsAsync(
                    fileData.ObjId,
                    fileData.Segment,
                    repFolderPrefix,
                    mBucketName,
                    mThrottle,
                    mClient);
            }

            Task.WaitAll(tasks);

            HashSet<DataObjIdPlusSegment> result = new HashSet<DataObjIdPlusSegment>();

            for (int i = 0; i < tasks.Length; i++)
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
            string bucketName,
            SemaphoreSlim throttle,
            StorageClient client)
        {
            // The wait is outside the try, so Release in finally only runs after a slot was
            // actually taken.
            await throttle.WaitAsync();
            try
            {
                string blobKey = blobsPrefix + GoogleBlobKey.GetBlobName(revId, segment);
                // Only the object's metadata is fetched; a call that completes without throwing is
                // what proves the blob exists.
                await client.GetObjectAsync(bucketName, blobKey);
                return true;
            }
            catch (GoogleApiException ex)
            {
                if (ex.Error.Code != (int)HttpStatusCode.NotFound)
                    throw;
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly string mBucketName;
        readonly StorageClient mClient;
        readonly SemaphoreSlim mThrottle;

        const ulong NO_SEGMENT = 0;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
