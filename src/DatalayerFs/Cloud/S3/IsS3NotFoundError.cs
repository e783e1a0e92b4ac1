/*
 * Treats an S3 error as not-found when its code reports a missing object, key or bucket.
 */
using Amazon.S3;

namespace DatalayerFs.Cloud.S3
{
    internal static class IsS3NotFoundError
    {
        internal static bool Check(AmazonS3Exception ex)
        {
            return
                ex.ErrorCode.Equals("NotFound") ||
                ex.ErrorCode.Equals("NoSuchBucket") ||
                ex.ErrorCode.Equals("NoSuchKey");
        }
    }
}
