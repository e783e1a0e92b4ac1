/*
 * Checks that at most one cloud storage provider is configured, treating a setting as defined when
 * it is not null, empty or whitespace.
 */
namespace DatalayerFs
{
    internal static class CheckSingleCloudProvider
    {
        /// <summary>
        /// With no provider defined the result is true. When S3 is set together with others, the
        /// message lists each conflicting provider, so S3 with Google gives "Amazon S3 and Google
        /// Cloud cannot be defined at the same time.". Azure against Google is checked only when S3
        /// is absent. The error stays empty whenever true is returned.
        /// </summary>
        internal static bool IsOk(
            string azureConneString, string s3AccessKey, string googleBucket,
            out string singleCloudProviderError)
        {
            singleCloudProviderError = string.Empty;

            bool isGoogleBucktDefined = !string.IsNullOrWhiteSpace(googleBucket);
            bool isAzureDefined = !string.IsNullOrWhiteSpace(azureConneString);
            bool isAwsDefined = !string.IsNullOrWhiteSpace(s3AccessKey);

            if (!isGoogleBucktDefined && !isAzureDefined && !isAwsDefined)
                return true;

            if (isAwsDefined)
            {
                if (!isAzureDefined && !isGoogleBucktDefined)
                    return true;

                singleCloudProviderError = string.Format(
                    "Amazon S3{0}{1} cannot be defined at the same time.",
                    isAzureDefined ? " and Azure" : string.Empty,
                    isGoogleBucktDefined ? " and Google Cloud" : string.Empty);
                return false;
            }

            if (isAzureDefined)
            {
                if (!isGoogleBucktDefined)
                    return true;

                singleCloudProviderError = "Azure and Google Cloud cannot be defined at the same time.";
                return false;
            }

            return true;
        }
    }
}
