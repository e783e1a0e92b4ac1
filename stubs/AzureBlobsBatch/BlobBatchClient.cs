// Stands in for Azure.Storage.Blobs.Batch (BlobBatchClient and GetBlobBatchClient), which no
// package registry here serves. Instead of one batch request, it deletes each blob with its own
// request through the served Azure.Storage.Blobs client, under the service client's credentials.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Storage.Blobs.Models;

namespace Azure.Storage.Blobs.Specialized
{
    public static class BlobBatchExtensions
    {
        public static BlobBatchClient GetBlobBatchClient(this BlobServiceClient client)
        {
            return new BlobBatchClient(client);
        }
    }

    public class BlobBatchClient
    {
        public BlobBatchClient(BlobServiceClient client)
        {
            mClient = client;
        }

        /// <summary>
        /// Deletes the blobs one by one, in order, and returns one response per blob.
        /// </summary>
        public async Task<Response[]> DeleteBlobsAsync(
            IEnumerable<Uri> blobUris,
            DeleteSnapshotsOption snapshotsOption = DeleteSnapshotsOption.None,
            CancellationToken cancellationToken = default)
        {
            List<Response> result = new List<Response>();

            foreach (Uri blobUri in blobUris)
            {
                BlobUriBuilder uriBuilder = new BlobUriBuilder(blobUri);

                BlobClient blobClient = mClient
                    .GetBlobContainerClient(uriBuilder.BlobContainerName)
                    .GetBlobClient(uriBuilder.BlobName);

                result.Add(await blobClient.DeleteAsync(
                    snapshotsOption, null, cancellationToken).ConfigureAwait(false));
            }

            return result.ToArray();
        }

        readonly BlobServiceClient mClient;
    }
}
