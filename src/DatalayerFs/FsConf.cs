/*
 * Holds the file-system data layer settings as public fields with defaults; the constructor sets
 * only BasePath, and the caller assigns every other field.
 */
using System;

using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs
{
    public class FsConf
    {
        public string BasePath;
        public string BlobsPath;
        public string Prefix = string.Empty;
        public string Suffix = string.Empty;
        public long BlobDataFileMaxSize = DEFAULT_BLOB_DATA_FILE_MAX_SIZE;
        /// <summary>
        /// Field initializers run on each construction, so each FsConf takes the temp path that is
        /// current when it is created.
        /// </summary>
        public string CleaningTempPath = TempPath.GetTempPath();
        public bool IsHighPerfomanceModeEnabled = true;
        public int MaxCachesSizeInGb;
        public int MaxCachedTrees = DEFAULT_MAX_CACHED_TREES;
        public int MaxCachesSizePercentToFree = DEFAULT_MAX_CACHES_SIZE_PERCENT_TO_FREE;
        public int CloudBlobReadCacheMaxSizeInGb;
        public string CloudBlobWriteCachePath = string.Empty;
        public string CloudBlobReadCachePath = string.Empty;
        /// <summary>
        /// TimeSpan(hours, minutes, seconds) gives ten minutes here and below, three minutes for
        /// auto-save and eight hours for rebuild.
        /// </summary>
        public TimeSpan CloudBlobReadCacheLruOutOfDiskCleanPeriod = new TimeSpan(0, 10, 0);
        public TimeSpan CloudBlobReadCacheLruSizeLimitCleanPeriod = new TimeSpan(0, 10, 0);
        public TimeSpan CloudBlobReadCacheLruAutoSavePeriod = new TimeSpan(0, 3, 0);
        public TimeSpan CloudBlobReadCacheLruRebuildFromDiskPeriod = new TimeSpan(8, 0, 0);
        /// <summary>
        /// Only the global throttle has a default, 200; the per-operation throttles start at 0.
        /// </summary>
        public int CloudGlobalBlobThrottle = DEFAULT_BLOBS_THROTTLE;
        public int CloudUploadBlobThrottle;
        public int CloudDeleteBlobThrottle;
        public int CloudExistBlobThrottle;
        public int CloudDownloadBlobThrottle;
        public bool EnableCaches = true;
        public bool UseOrganizations;
        public string ServerId;
        public bool DeleteReposOnSchedule;
        /// <summary>
        /// Set from an internal constant, 14 days, that other code in the same assembly can also
        /// read.
        /// </summary>
        public int DeleteReposOnSchedule_GracePeriodDays = DEFAULT_REPO_SCHEDULE_GRACE_PERIOD_DAYS_14;
        public bool CloudUseHttpApi_Google;

        public FsConf(string basePath)
        {
            BasePath = basePath;
        }

        private const int DEFAULT_BLOBS_THROTTLE = 200;
        private const int DEFAULT_MAX_CACHED_TREES = 50;
        private const int DEFAULT_MAX_CACHES_SIZE_PERCENT_TO_FREE = 25;

        // S3
        public string CloudAccessKeyId_S3;
        public string CloudSecretAccessKey_S3;
        public string CloudRegion_S3;
        
        /// <summary>
        /// Equals 4,294,967,296 bytes; the L suffix makes the product a long, so it does not
        /// overflow int.
        /// </summary>
        private const long DEFAULT_BLOB_DATA_FILE_MAX_SIZE = 4L * 1024 * 1024 * 1024; // 4GB

        public string CloudBucket_S3;

        internal const int DEFAULT_REPO_SCHEDULE_GRACE_PERIOD_DAYS_14 = 14;

        // Azure
        public string CloudConnectionString_Azure;

        // Google
        public string CloudPrivateKeyFile_Google;
        public string CloudBucket_Google;

        // 50K
        public bool Is50KusersTest;
    }
}
