#if DATALAYERFS_CLOUD_AZURE

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud.Azure
{
    internal partial class UploadToAzure : UploadWriteCacheToCloud.IUploadToCloud
    {
        internal UploadToAzure(
            string serverId,
            SemaphoreSlim throttle,
            BlobServiceClient client)
        {
            mServerId = serverId;
            mThrottle = throttle;
            mClient = client;
        }

        UploadWriteCacheToCloud.UploadResult UploadWriteCacheToCloud.IUploadToCloud.TryUpload(
            List<UploadWriteCacheToCloud.UploadRequest> requests)
        {
            // Sort requests by organization and repository so we
            // can reuse the BlobContainerClient and we can also
            // avoid calling the GetBlobKeyVersionForRevision
            // method for every request.
            requests.Sort(mSorter);

            Task<bool>[] requestsTasks = new Task<bool>[requests.Count];

            UploadWriteCacheToCloud.UploadRequest firstRequest = requests[0];
            uint organizationId = firstRequest.OrgId;
            BlobContainerClient containerClient = AzureOrganizationContainerClient.Get(
                mServerId, firstRequest.OrgId, mClient);

            RepId repId = firstRequest.RepId;
            string repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(firstRequest.RepId);

            requestsTasks[0] = UploadBlobAsync(
                firstRequest.RevId,
                firstRequest.Segment,
                firstRequest.CachedFilePath,
                repBlobsPrefix,
                mThrottle,
                containerClient);

            for (int i = 1; i < requests.Count; i++)
            {
                UploadWriteCacheToCloud.UploadRequest request = requests[i];

                if (organizationId != request.OrgId)
                    containerClient = AzureOrganizationContainerClient.Get(
                        mServerId, request.OrgId, mClient);

                if (!repId.Equals(request.RepId))
                {
                    repId = request.RepId;
                    repBlobsPrefix = AzureBlobKey.GetRepositoryBlobsPrefix(request.RepId);
                }

                requestsTasks[i] = UploadBlobAsync(
                    request.RevId,
                    request.Segment,
                    request.CachedFilePath,
                    repBlobsPrefix,
                    mThrottle,
                    containerClient);
            }

            List<UploadWriteCacheToCloud.UploadRequest> requestsToRetry = new List<UploadWriteCacheToCloud.UploadRequest>();
            List<UploadWriteCacheToCloud.UploadRequest> uploadedRequests = new List<UploadWriteCacheToCloud.UploadRequest>(requests.Count);

            Task.WaitAll(requestsTasks);

            for (int i = 0; i < requests.Count; i++)
            {
                if (requestsTasks[i].Result)
                {
                    uploadedRequests.Add(requests[i]);
                    continue;
                }

                requestsToRetry.Add(requests[i]);
            }

            return new UploadWriteCacheToCloud.UploadResult(uploadedRequests, requestsToRetry);
        }

        static async Task<bool> UploadBlobAsync(
            long revId,
            ulong segment,
            string cachedFilePath,
            string repBlobsPrefix,
            SemaphoreSlim throttle,
            BlobContainerClient containerClient)
        {
            string blobKey = string.Empty;

            await throttle.WaitAsync().ConfigureAwait(false);

            try
            {
                blobKey = AzureBlobKey.GetFullName(repBlobsPrefix, revId, segment);

                BlobClient blobClient = containerClient.GetBlobClient(blobKey);

                using (FileStream stream = new FileStream(
                    cachedFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        // Explicit W/R calls, 10 bytes offset
                        stream.Position = 10;
                        // Metadata
                        short compression = reader.ReadInt16();

                        stream.Seek(sizeof(long), SeekOrigin.Current); // timestamp
                        bool isLast = reader.ReadBoolean();

                        stream.Seek(sizeof(int), SeekOrigin.Current); // const (not used now)
                        long initialDataOffset = stream.Position;

                        Dictionary<string, string>
                            metadata = new Dictionary<string, string>(2);

                        metadata["compression"] =
                            BlobMetadata.GetMetadataValueFromCompression(compression);
                        metadata["islast"] =
                            BlobMetadata.GetMetadataValueFromIsLast(isLast);

                        using (InitialOffsetStream dataStream =
                                InitialOffsetStream.Build(stream, initialDataOffset))
                        {
                            await blobClient.UploadAsync(dataStream, metadata: metadata);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                if (!File.Exists(cachedFilePath))
                {
                    mLog.InfoFormat(
                        "Cached file '{0}' cannot be upload because it no longer exists.",
                        cachedFilePath);
                    return true;
                }

                mLog.ErrorFormat("Unable to upload '{0}' to '{1}': {2}",
                    cachedFilePath, blobKey, ex.Message);
                return false;
            }
            finally
            {
                throttle.Release();
            }
        }

        partial class OrganizationPlusRepositoryComparer
            : IComparer<UploadWriteCacheToCloud.UploadRequest>
        {
            public OrganizationPlusRepositoryComparer()
            {
            }

            /// <summary>
            /// Orders by organization, then repository id and module.
            /// </summary>
            public int Compare(
                UploadWriteCacheToCloud.UploadRequest x, UploadWriteCacheToCloud.UploadRequest y)
            {
                int result = x.OrgId.CompareTo(y.OrgId);
                if (result != 0)
                    return result;

                result = x.RepId.Id.CompareTo(y.RepId.Id);
                if (result != 0)
                    return result;

                return x.RepId.ModuleId.CompareTo(y.RepId.ModuleId);
            }
        }

        readonly string mServerId;
        readonly SemaphoreSlim mThrottle;
        readonly BlobServiceClient mClient;

        readonly OrganizationPlusRepositoryComparer
            mSorter = new OrganizationPlusRepositoryComparer();

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}

#endif
