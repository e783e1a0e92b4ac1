/*
 * Creates the Azure blob service client from a connection string, pinned to a fixed storage
 * service version, with exponential retries: at most five, with a first delay of 100 ms and no
 * delay above 30 seconds.
 */
using Azure.Core;
using Azure.Storage.Blobs;

namespace DatalayerFs.Cloud.Azure
{
    internal static class BuildAzureClient
    {
        internal static BlobServiceClient Build(string storageConnectionString)
        {
            BlobClientOptions options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2019_07_07);
            options.Retry.Mode = RetryMode.Exponential;
            options.Retry.MaxRetries = 5;
            options.Retry.MaxDelay = System.TimeSpan.FromSeconds(30);
            options.Retry.Delay = System.TimeSpan.FromMilliseconds(100);

            return new BlobServiceClient(storageConnectionString, options);
        }
    }
}
