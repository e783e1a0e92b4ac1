#if DATALAYERFS_CLOUD_AZURE

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Azure.Storage.Blobs;

using Codice.CM.Common;
using Codice.CM.Data;

namespace DatalayerFs.Cloud.Azure
{
    internal class ExistsOnAzure : IExistOnCloud
    {
        internal ExistsOnAzure(
            string serverId,
            SemaphoreSlim throttle,
            BlobServiceClient client)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = client;
        }

        HashSet<long> IExistOnCloud.GetExistingRevisions(
            uint orgId,
            RepId repId,
            IList<long> revIds)
        {
            BlobContainerClient containerClient =
                AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);

            string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

            Task<bool>[] requests = new Task<bool>[revIds.Count];

            for (int i = 0; i < revIds.Count; i++)
                requests[i] = ExistsAsync(
                    revIds[i], 0, repBlobsPrefix, mThrottle, containerClient);

            Task.WaitAll(requests);

            HashSet<long> checkedInRevisions = new HashSet<long>();
            for (int i = 0; i < requests.Length; i++)
            {
                if (requests[i].Result)
                    checkedInRevisions.Add(revIds[i]);
            }

            return checkedInRevisions;
        }

        HashSet<DataObjIdPlusSegment> IExistOnCloud.GetExistingSegments(
            uint orgId,
            RepId repId,
            IList<DataObjIdPlusSegment> fileDatas)
        {
            BlobContainerClient containerClient =
                AzureOrganizationContainerClient.Get(mServerId, orgId, mClient);

            string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(repId);

            Task<bool>[] requests = new Task<bool>[fileDatas.Count];

            for (int i = 0; i < fileDatas.Count; i++)
            {
                DataObjIdPlusSegment dataBlockForSegment = fileDatas[i];
                requests[i] = ExistsAsync(
                    dataBlockForSegment.ObjId,
                    dataBlockForSegment.Segment,
                    repBlobsPrefix,
                    mThrottle,
                    containerClient);
            }

            // Intentionally long blocking request, no need to configure await context
            Task.WaitAll(requests);

            HashSet<DataObjIdPlusSegment> checkedInSegments = new HashSet<DataObjIdPlusSegment>();
            for (int i = 0; i < requests.Length; i++)
            {
                if (requests[i].Result)
                    checkedInSegments.Add(fileDatas[i]);
            }

            return checkedInSegments;
        }

        static async Task<bool> ExistsAsync(
            long revId,
            ulong segment,
            string blobsPrefix,
            SemaphoreSlim throttle,
            BlobContainerClient containerClient)
        {
            await throttle.WaitAsync().ConfigureAwait(false);

            try
            {
                BlobClient blobClient = containerClient.GetBlobClient(
                    AzureBlobKey.GetFullName(blobsPrefix, revId, segment));

                return await blobClient.ExistsAsync(CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                throttle.Release();
            }
        }

        readonly string mServerId;
        readonly SemaphoreSlim mThrottle;
        readonly BlobServiceClient mClient;
    }
}

#endif
