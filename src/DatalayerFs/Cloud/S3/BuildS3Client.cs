/*
 * Creates an Amazon S3 client from an access key pair and a region system name, with the SDK
 * retrying a failed request up to five times.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace DatalayerFs.Cloud.S3
{
    internal static class BuildS3Client
    {
        internal static AmazonS3Client BuildClient(string awsAccessKeyId, string awsSecretAccessKey, string region)
        {
            AmazonS3Config conf = new AmazonS3Config { MaxErrorRetry = 5, RegionEndpoint = RegionEndpoint.GetBySystemName(region) };
            return new AmazonS3Client(awsAccessKeyId, awsSecretAccessKey, conf);
        }
    }
}
