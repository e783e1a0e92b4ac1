/*
 * Reads and writes the key=value configuration file behind FsConf, and logs a loaded
 * configuration. ParseFile turns the file's lines into a dictionary through GetIndexedParams. It
 * then copies each known key onto a new FsConf, converting numbers, yes/no or true/false flags,
 * gigabyte sizes and TimeSpan periods, and falls back to a default FsConf on any exception.
 * WriteFile goes the other way: it always emits the core keys and emits the rest only under
 * conditions such as being non-empty or non-zero. LogConfiguration prints the same keys with S3
 * keys and the Azure account key masked, and the gigabyte helpers keep the size round trip
 * consistent.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;
using Codice.LogWrapper;

using DatalayerFs;

namespace DatalayerFs
{
    /// <summary>
    /// Holds no state besides the static logger; every method is static and builds its result only
    /// from its arguments and the file system.
    /// </summary>
    public static class FsConfParser
    {
        /// <summary>
        /// Replaces any existing file at confFilePath. The first eight keys are always written;
        /// every other key depends on a condition below. A key that is left out is not present when
        /// ParseFile reads the file back, so the target FsConf keeps whatever value its constructor
        /// gives.
        /// </summary>
        public static void WriteFile(string confFilePath, FsConf fsConf)
        {
            // There are no spaces around '=', and the keys are the same constants ParseFile looks
            // up, so a written file parses back key for key.
            string keyValueFormatString = "{0}={1}";

            List<string> lines = new List<string>(capacity: 3);
            lines.Add(string.Format(keyValueFormatString, BASE_PATH, fsConf.BasePath));
            lines.Add(string.Format(keyValueFormatString, BLOBS_PATH, fsConf.BlobsPath));
            // A null Prefix or Suffix formats as nothing, giving a line such as "prefix=".
            // ParseFile reads that back as an empty string, not null.
            lines.Add(string.Format(keyValueFormatString, PREFIX, fsConf.Prefix));
            lines.Add(string.Format(keyValueFormatString, SUFFIX, fsConf.Suffix));
            lines.Add(string.Format(keyValueFormatString, MAX_CACHED_TREES, fsConf.MaxCachedTrees));
            lines.Add(string.Format(keyValueFormatString, MAX_CACHES_SIZE_IN_GB, fsConf.MaxCachesSizeInGb));
            lines.Add(string.Format(keyValueFormatString, MAX_CACHES_SIZE_PERCENT_TO_FREE, fsConf.MaxCachesSizePercentToFree));
            // FsConf keeps this size in bytes, but the file holds whole gigabytes. For example,
            // 3221225472 bytes is written as 3. The unlimited value Int64.MaxValue is written as
            // 0, which GetBlobDataSize turns back into Int64.MaxValue.
            lines.Add(string.Format(keyValueFormatString, BLOB_DATA_FILE_SIZE, BytesToGigabytes(fsConf.BlobDataFileMaxSize)));

            // The flag is written only when false, so a true value is never stored and reading
            // leaves the constructor's value in place.
            if (!fsConf.IsHighPerfomanceModeEnabled)
            {
                lines.Add(string.Format(keyValueFormatString, HIGH_PERFORMANCE_MODE_ENABLED, fsConf.IsHighPerfomanceModeEnabled));
            }
            // Same pattern as highperf: the line appears only for false.
            if (!fsConf.EnableCaches)
            {
                lines.Add(string.Format(keyValueFormatString, ENABLE_CACHES, fsConf.EnableCaches));
            }

            // A path equal to the system temp path from TempPath.GetTempPath is not persisted, and
            // neither is an empty or null one.
            if(!string.IsNullOrEmpty(fsConf.CleaningTempPath) && fsConf.CleaningTempPath != TempPath.GetTempPath())
            {
                lines.Add(string.Format(keyValueFormatString, CLEANING_TEMP_PATH, fsConf.CleaningTempPath));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBlobWriteCachePath))
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_BLOB_WRITE_CACHE_PATH, fsConf.CloudBlobWriteCachePath));
            }

            // The four LRU periods are written only together with a read cache path. A TimeSpan
            // formats as text such as "00:30:00" or "1.00:00:00", which TimeSpan.Parse in
            // ParseFile accepts again.
            if (!string.IsNullOrEmpty(fsConf.CloudBlobReadCachePath))
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_BLOB_READ_CACHE_PATH, fsConf.CloudBlobReadCachePath));
                lines.Add(string.Format(keyValueFormatString, CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruRebuildFromDiskPeriod));
                lines.Add(string.Format(keyValueFormatString, CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruAutoSavePeriod));
                lines.Add(string.Format(keyValueFormatString, CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruSizeLimitCleanPeriod));
                lines.Add(string.Format(keyValueFormatString, CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruOutOfDiskCleanPeriod));
            }
            // This is checked on its own, so the size limit is written even when no read cache
            // path is set.
            if (fsConf.CloudBlobReadCacheMaxSizeInGb != 0)
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB, fsConf.CloudBlobReadCacheMaxSizeInGb));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudAccessKeyId_S3))
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_ACCESS_KEY_ID_S3, fsConf.CloudAccessKeyId_S3));
            }
            // The file stores the secret exactly as held in FsConf; only LogConfiguration masks
            // it.
            if (!string.IsNullOrEmpty(fsConf.CloudSecretAccessKey_S3))
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_SECRET_ACCESS_KEY_S3, fsConf.CloudSecretAccessKey_S3));
            }
            if (!string.IsNullOrEmpty(fsConf.CloudRegion_S3))
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_REGION_KEY_S3, fsConf.CloudRegion_S3));
            }
            if (!string.IsNullOrEmpty(fsConf.CloudBucket_S3))
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_BUCKET_S3, fsConf.CloudBucket_S3));
            }

            // Each throttle is written only when non-zero, so a zero throttle and a missing key
            // give the same file.
            if (fsConf.CloudGlobalBlobThrottle != 0)
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_GLOBAL_BLOB_THROTTLE_KEY, fsConf.CloudGlobalBlobThrottle));
            }
            if (fsConf.CloudUploadBlobThrottle != 0)
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_UPLOAD_BLOB_THROTTLE_KEY, fsConf.CloudUploadBlobThrottle));
            }
            if (fsConf.CloudDownloadBlobThrottle != 0)
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY, fsConf.CloudDownloadBlobThrottle));
            }
            if (fsConf.CloudDeleteBlobThrottle != 0)
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_DELETE_BLOB_THROTTLE_KEY, fsConf.CloudDeleteBlobThrottle));
            }
            if (fsConf.CloudExistBlobThrottle != 0)
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_EXIST_BLOB_THROTTLE_KEY, fsConf.CloudExistBlobThrottle));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure))
            {
                lines.Add(string.Format(keyValueFormatString, CLOUD_CONNECTION_STRING_AZURE, fsConf.CloudConnectionString_Azure));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBucket_Google))
            {
                lines.Add(string.Format(keyValueFormatString, GOOGLE_CLOUD_BUCKET_KEY, fsConf.CloudBucket_Google));
            }
            if (!string.IsNullOrEmpty(fsConf.CloudPrivateKeyFile_Google))
            {
                lines.Add(string.Format(keyValueFormatString, GOOGLE_CLOUD_PRIVATE_KEY_FILE, fsConf.CloudPrivateKeyFile_Google));
            }

            // Written only when true, and likewise the 50k-users flag below.
            if (fsConf.UseOrganizations)
            {
                lines.Add(string.Format(keyValueFormatString, USE_ORGANIZATIONS, fsConf.UseOrganizations));
            }

            if (!string.IsNullOrEmpty(fsConf.ServerId))
            {
                lines.Add(string.Format(keyValueFormatString, SERVER_ID_KEY, fsConf.ServerId));
            }

            if (fsConf.Is50KusersTest)
            {
                lines.Add(string.Format(keyValueFormatString, IS_50K_USERS_TEST, fsConf.Is50KusersTest));
            }

            // Lines are written in the order added; order does not matter to ParseFile because it
            // indexes by key.
            File.WriteAllLines(confFilePath, lines);
        }

        /// <summary>
        /// Reads the file and then overrides Prefix and Suffix. A null argument keeps the file's
        /// value, while an empty string still replaces it. The basePath argument is only the
        /// fallback base path used by the two-argument overload.
        /// </summary>
        public static FsConf ParseFile(string file, string basePath, string prefix, string suffix)
        {
            FsConf fsConf = ParseFile(file, basePath);
            if (prefix != null)
            {
                fsConf.Prefix = prefix;
            }

            if (suffix != null)
            {
                fsConf.Suffix = suffix;
            }

            return fsConf;
        }

        /// <summary>
        /// A missing file gives a default FsConf built from storageDirectoryPath. Any exception while
        /// reading or parsing also gives a full default config, never a partially filled one. Such
        /// exceptions include a bad number, a bad bool or TimeSpan, or a duplicate key.
        /// </summary>
        public static FsConf ParseFile(string file, string storageDirectoryPath)
        {
            if (!File.Exists(file))
            {
                return new FsConf(storageDirectoryPath);
            }

            try
            {
                string[] lines = File.ReadAllLines(file);
                // A repeated key makes Dictionary.Add throw inside GetIndexedParams, so the catch
                // below returns a default config for the whole file.
                Dictionary<string, string> indexedParameters = GetIndexedParams(lines);

                // An absent or empty basepath uses storageDirectoryPath.
                FsConf fsConf = new FsConf(GetValueUsingDefault(BASE_PATH, storageDirectoryPath, indexedParameters));

                string foundParamValue;

                if (indexedParameters.TryGetValue(BLOBS_PATH, out foundParamValue))
                {
                    // GetIndexedParams gives an empty string for a line like "blobspath=", and the
                    // null check keeps the property non-null in any case.
                    fsConf.BlobsPath = foundParamValue ?? string.Empty;
                }

                if (indexedParameters.TryGetValue(PREFIX, out foundParamValue))
                {
                    fsConf.Prefix = foundParamValue ?? string.Empty;
                }

                if (indexedParameters.TryGetValue(SUFFIX, out foundParamValue))
                {
                    fsConf.Suffix = foundParamValue ?? string.Empty;
                }

                if (indexedParameters.TryGetValue(MAX_CACHED_TREES, out foundParamValue))
                {
                    // int.Parse throws on an empty value or text such as "50MB", and that discards
                    // every setting read so far in favour of the default config.
                    fsConf.MaxCachedTrees = int.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(MAX_CACHES_SIZE_IN_GB, out foundParamValue))
                {
                    fsConf.MaxCachesSizeInGb = int.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(MAX_CACHES_SIZE_PERCENT_TO_FREE, out foundParamValue))
                {
                    fsConf.MaxCachesSizePercentToFree = int.Parse(foundParamValue);
                }

                // An empty datafilesize is skipped here rather than reaching long.Parse, so
                // "datafilesize=" keeps the default instead of resetting the whole config.
                if (indexedParameters.TryGetValue(BLOB_DATA_FILE_SIZE, out foundParamValue) && 
                    !string.IsNullOrEmpty(foundParamValue))
                {
                    fsConf.BlobDataFileMaxSize = GetBlobDataSize(foundParamValue);
                }

                if (indexedParameters.TryGetValue(HIGH_PERFORMANCE_MODE_ENABLED, out foundParamValue))
                {
                    // Accepts yes/no as well as true/false; anything else throws and resets the
                    // whole config.
                    fsConf.IsHighPerfomanceModeEnabled = GetBoolValueFromString(foundParamValue);
                }

                if (indexedParameters.TryGetValue(ENABLE_CACHES, out foundParamValue))
                {
                    fsConf.EnableCaches = GetBoolValueFromString(foundParamValue);
                }

                // An empty value is ignored, so the FsConf default path stays in place.
                if(indexedParameters.TryGetValue(CLEANING_TEMP_PATH, out foundParamValue) &&
                    !string.IsNullOrEmpty(foundParamValue) )
                {
                    fsConf.CleaningTempPath = foundParamValue;
                }

                if(indexedParameters.TryGetValue(CLOUD_BLOB_WRITE_CACHE_PATH, out foundParamValue))
                {
                    // Unlike the paths above, the cloud string settings are assigned as read, so
                    // "cloudblobwritecache=" stores an empty string.
                    fsConf.CloudBlobWriteCachePath = foundParamValue;
                }

                if (indexedParameters.TryGetValue(CLOUD_BLOB_READ_CACHE_PATH, out foundParamValue))
                {
                    fsConf.CloudBlobReadCachePath = foundParamValue;
                }

                if (indexedParameters.TryGetValue(CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB, out foundParamValue))
                {
                    fsConf.CloudBlobReadCacheMaxSizeInGb = int.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN,
                        out foundParamValue))
                {
                    // TimeSpan.Parse accepts forms like "00:30:00" for thirty minutes, or "1" for
                    // one day; malformed text throws into the catch.
                    fsConf.CloudBlobReadCacheLruRebuildFromDiskPeriod =
                        TimeSpan.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN, out foundParamValue))
                {
                    fsConf.CloudBlobReadCacheLruAutoSavePeriod =
                        TimeSpan.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN,
                        out foundParamValue))
                {
                    fsConf.CloudBlobReadCacheLruSizeLimitCleanPeriod =
                        TimeSpan.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN,
                        out foundParamValue))
                {
                    fsConf.CloudBlobReadCacheLruOutOfDiskCleanPeriod =
                        TimeSpan.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(CLOUD_ACCESS_KEY_ID_S3, out foundParamValue))
                {
                    fsConf.CloudAccessKeyId_S3 = foundParamValue;
                }
                if (indexedParameters.TryGetValue(CLOUD_SECRET_ACCESS_KEY_S3, out foundParamValue))
                {
                    fsConf.CloudSecretAccessKey_S3 = foundParamValue;
                }
                if (indexedParameters.TryGetValue(CLOUD_REGION_KEY_S3, out foundParamValue))
                {
                    fsConf.CloudRegion_S3 = foundParamValue;
                }
                if (indexedParameters.TryGetValue(CLOUD_BUCKET_S3, out foundParamValue))
                {
                    fsConf.CloudBucket_S3 = foundParamValue;
                }

                if (indexedParameters.TryGetValue(CLOUD_GLOBAL_BLOB_THROTTLE_KEY, out foundParamValue))
                {
                    fsConf.CloudGlobalBlobThrottle = int.Parse(foundParamValue);
                }
                if (indexedParameters.TryGetValue(CLOUD_UPLOAD_BLOB_THROTTLE_KEY, out foundParamValue))
                {
                    fsConf.CloudUploadBlobThrottle = int.Parse(foundParamValue);
                }
                if (indexedParameters.TryGetValue(CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY, out foundParamValue))
                {
                    fsConf.CloudDownloadBlobThrottle = int.Parse(foundParamValue);
                }
                if (indexedParameters.TryGetValue(CLOUD_DELETE_BLOB_THROTTLE_KEY, out foundParamValue))
                {
                    fsConf.CloudDeleteBlobThrottle = int.Parse(foundParamValue);
                }
                if (indexedParameters.TryGetValue(CLOUD_EXIST_BLOB_THROTTLE_KEY, out foundParamValue))
                {
                    fsConf.CloudExistBlobThrottle = int.Parse(foundParamValue);
                }

                if(indexedParameters.TryGetValue(CLOUD_CONNECTION_STRING_AZURE, out foundParamValue))
                {
                    fsConf.CloudConnectionString_Azure = foundParamValue;
                }

                if (indexedParameters.TryGetValue(GOOGLE_CLOUD_BUCKET_KEY, out foundParamValue))
                {
                    fsConf.CloudBucket_Google = foundParamValue;
                }
                if (indexedParameters.TryGetValue(GOOGLE_CLOUD_PRIVATE_KEY_FILE, out foundParamValue))
                {
                    fsConf.CloudPrivateKeyFile_Google = foundParamValue;
                }
                if (indexedParameters.TryGetValue(GOOGLE_CLOUD_USE_HTTP_API, out foundParamValue))
                {
                    // Unlike the other flags this uses bool.Parse directly, so only true/false in
                    // any letter case is accepted; "yes" throws and resets the config.
                    fsConf.CloudUseHttpApi_Google = bool.Parse(foundParamValue);
                }

                if (indexedParameters.TryGetValue(USE_ORGANIZATIONS, out foundParamValue))
                {
                    fsConf.UseOrganizations = GetBoolValueFromString(foundParamValue);
                }

                if (indexedParameters.TryGetValue(SERVER_ID_KEY, out foundParamValue))
                {
                    fsConf.ServerId = foundParamValue;
                }

                if (indexedParameters.TryGetValue(IS_50K_USERS_TEST, out foundParamValue))
                {
                    fsConf.Is50KusersTest = GetBoolValueFromString(foundParamValue);
                }

                if (indexedParameters.TryGetValue(DELETE_REPOS_ON_SCHEDULE, out foundParamValue))
                {
                    fsConf.DeleteReposOnSchedule = GetBoolValueFromString(foundParamValue);
                }

                if (indexedParameters.TryGetValue(DELETE_REPOS_ON_SCHEDULE_GRACE_PERIOD_DAYS, out foundParamValue))
                {
                    // The grace period is a whole number of days; a non-integer value resets the
                    // config like any other parse failure.
                    fsConf.DeleteReposOnSchedule_GracePeriodDays = int.Parse(foundParamValue);
                }

                return fsConf;
            }
            catch (Exception e)
            {
                // Only the message is logged at error level; the stack trace goes to debug level
                // on the next line.
                mLog.ErrorFormat("Unable to load datalayerfs configuration from '{0}': {1}", file, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);

                // This catch returns a fresh default built from storageDirectoryPath, never the
                // partly filled fsConf, so settings parsed before the failure are dropped.
                return new FsConf(storageDirectoryPath);
            }
        }

        /// <summary>
        /// Writes one info line per setting in key=value form under a heading line. The core keys
        /// are always logged, and the cloud, organization and test settings only under the same
        /// conditions WriteFile uses.
        /// </summary>
        internal static void LogConfiguration(FsConf config)
        {
            mLog.Info("JET SETTINGS:");
            mLog.InfoFormat("{0}{1}{2}", BASE_PATH, KEY_VALUE_SEPARATOR, config.BasePath);
            mLog.InfoFormat("{0}{1}{2}", BLOBS_PATH, KEY_VALUE_SEPARATOR, config.BlobsPath);
            mLog.InfoFormat("{0}{1}{2}", PREFIX, KEY_VALUE_SEPARATOR, config.Prefix);
            mLog.InfoFormat("{0}{1}{2}", SUFFIX, KEY_VALUE_SEPARATOR, config.Suffix);
            mLog.InfoFormat("{0}{1}{2}", MAX_CACHED_TREES, KEY_VALUE_SEPARATOR, config.MaxCachedTrees);
            mLog.InfoFormat("{0}{1}{2}", MAX_CACHES_SIZE_IN_GB, KEY_VALUE_SEPARATOR, config.MaxCachesSizeInGb);
            mLog.InfoFormat("{0}{1}{2}", MAX_CACHES_SIZE_PERCENT_TO_FREE, KEY_VALUE_SEPARATOR, config.MaxCachesSizePercentToFree);
            // This logs the size in bytes, unlike the file, which holds gigabytes; unlimited
            // appears as Int64.MaxValue.
            mLog.InfoFormat("{0}{1}{2}", BLOB_DATA_FILE_SIZE, KEY_VALUE_SEPARATOR, config.BlobDataFileMaxSize);
            mLog.InfoFormat("{0}{1}{2}", HIGH_PERFORMANCE_MODE_ENABLED, KEY_VALUE_SEPARATOR, config.IsHighPerfomanceModeEnabled);
            mLog.InfoFormat("{0}{1}{2}", ENABLE_CACHES, KEY_VALUE_SEPARATOR, config.EnableCaches);

            mLog.InfoFormat("{0}{1}{2}", CLEANING_TEMP_PATH, KEY_VALUE_SEPARATOR, config.CleaningTempPath);

            if (!string.IsNullOrEmpty(config.CloudBlobWriteCachePath))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_WRITE_CACHE_PATH, KEY_VALUE_SEPARATOR, config.CloudBlobWriteCachePath);
            }

            if (!string.IsNullOrEmpty(config.CloudBlobReadCachePath))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_PATH, KEY_VALUE_SEPARATOR, config.CloudBlobReadCachePath);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN, 
                    KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruRebuildFromDiskPeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN,
                    KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruAutoSavePeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN,
                    KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruSizeLimitCleanPeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN,
                    KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruOutOfDiskCleanPeriod);
            }
            if (config.CloudBlobReadCacheMaxSizeInGb != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheMaxSizeInGb);
            }

            // Both S3 credentials are masked before logging; region and bucket are logged as they
            // are.
            if (!string.IsNullOrEmpty(config.CloudAccessKeyId_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_ACCESS_KEY_ID_S3, KEY_VALUE_SEPARATOR, ObfuscateKey(config.CloudAccessKeyId_S3));
            }
            if (!string.IsNullOrEmpty(config.CloudSecretAccessKey_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_SECRET_ACCESS_KEY_S3, KEY_VALUE_SEPARATOR, ObfuscateKey(config.CloudSecretAccessKey_S3));
            }
            if (!string.IsNullOrEmpty(config.CloudRegion_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_REGION_KEY_S3, KEY_VALUE_SEPARATOR, config.CloudRegion_S3);
            }
            if (!string.IsNullOrEmpty(config.CloudBucket_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BUCKET_S3, KEY_VALUE_SEPARATOR, config.CloudBucket_S3);
            }

            if (config.CloudGlobalBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_GLOBAL_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudGlobalBlobThrottle);
            }
            if (config.CloudUploadBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_UPLOAD_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudUploadBlobThrottle);
            }
            if (config.CloudDownloadBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudDownloadBlobThrottle);
            }
            if (config.CloudDeleteBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_DELETE_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudDeleteBlobThrottle);
            }
            if (config.CloudExistBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_EXIST_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudExistBlobThrottle);
            }

            if (!string.IsNullOrEmpty(config.CloudConnectionString_Azure))
            {
                // Only the AccountKey part is masked when it can be found; otherwise the whole
                // connection string is masked.
                mLog.InfoFormat("{0}{1}{2}", CLOUD_CONNECTION_STRING_AZURE, KEY_VALUE_SEPARATOR, ObfuscateAzureConnectionString(config.CloudConnectionString_Azure));
            }

            if (!string.IsNullOrEmpty(config.CloudBucket_Google))
            {
                mLog.InfoFormat("{0}{1}{2}", GOOGLE_CLOUD_BUCKET_KEY, KEY_VALUE_SEPARATOR, config.CloudBucket_Google);
            }
            if (!string.IsNullOrEmpty(config.CloudPrivateKeyFile_Google))
            {
                mLog.InfoFormat("{0}{1}{2}", GOOGLE_CLOUD_PRIVATE_KEY_FILE, KEY_VALUE_SEPARATOR, config.CloudPrivateKeyFile_Google);
            }

            if (config.UseOrganizations)
            {
                mLog.InfoFormat("{0}{1}{2}", USE_ORGANIZATIONS, KEY_VALUE_SEPARATOR, config.UseOrganizations);
            }

            if (!string.IsNullOrEmpty(config.ServerId))
            {
                mLog.InfoFormat("{0}{1}{2}", SERVER_ID_KEY, KEY_VALUE_SEPARATOR, config.ServerId);
            }

            if (config.Is50KusersTest)
            {
                mLog.InfoFormat("{0}{1}{2}", IS_50K_USERS_TEST, KEY_VALUE_SEPARATOR, config.Is50KusersTest);
            }
        }

        /// <summary>
        /// Each line is trimmed and then split at its first '=' only. For example, "
        /// maxcachedtrees = 50 " gives key "maxcachedtrees" and value "50", and "a=b=c" gives key
        /// "a" and value "b=c". Keys are matched case-sensitively by the default comparer, so
        /// "BasePath" is not the same key as "basepath".
        /// </summary>
        internal static Dictionary<string, string> GetIndexedParams(string[] lines)
        {
            Dictionary<string, string> indexedParams =
                new Dictionary<string, string>();

            char[] splitSeparator = new char[] { KEY_VALUE_SEPARATOR };

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();

                // Blank lines, lines starting with '#' and lines with no '=' are skipped silently.
                if (!IsValidLine(line))
                    continue;

                string[] splitParam = line.Split(splitSeparator, count: 2);

                string param = splitParam[0].TrimEnd();
                string value = splitParam.Length == 1 ? null : splitParam[1].Trim();

                // Add throws ArgumentException on a repeated key instead of keeping the first or
                // the last value.
                indexedParams.Add(param, value);
            }

            return indexedParams;
        }

        /// <summary>
        /// Keeps up to KEY_PREFIX_LEN leading characters and appends up to KEY_PREFIX_LEN 'x'
        /// characters, so the result can be shorter than the input. With 20 characters, infoStart
        /// is min(8, 12) = 8, giving the first 8 characters plus "xxxxxxxx". With 10 characters,
        /// infoStart is min(8, 2) = 2, giving 2 characters plus 8 x's. With 5 characters, infoStart
        /// is max(-3, 0) = 0, giving "xxxxx". An empty string gives an empty string, and null
        /// throws on value.Length, which is why callers check IsNullOrEmpty first.
        /// </summary>
        public static string ObfuscateKey(string value)
        {
            var infoStart = Math.Max(Math.Min(KEY_PREFIX_LEN, value.Length - KEY_PREFIX_LEN), 0);
            var infoLen = Math.Min(KEY_PREFIX_LEN, value.Length);

            var obfuscated = value.Substring(0, infoStart) + new string('x', infoLen);

            return obfuscated;
        }

        /// <summary>
        /// For "A=b;AccountKey=0123456789ABCDEF;C=d", the key value spans from after "AccountKey="
        /// to the next ';'. It becomes "01234567xxxxxxxx", and the text before and after is kept
        /// unchanged.
        /// </summary>
        public static string ObfuscateAzureConnectionString(string value)
        {
            var accoutKeyIndex = value.IndexOf(AZURE_ACCOUNTKEY_TAG);
            if (accoutKeyIndex == -1)
            {
                return ObfuscateKey(value);
            }

            var accoutValueInit = accoutKeyIndex + AZURE_ACCOUNTKEY_TAG.Length;
            // The search starts at the tag itself, which holds no ';', so the first ';' found ends
            // the key value.
            var accoutValueEnd = value.IndexOf(AZURE_TAG_SEPARATOR, accoutKeyIndex);
            if (accoutValueEnd == -1)
            {
                // When the key is the last part and has no trailing ';', the whole connection
                // string is masked as one value instead.
                return ObfuscateKey(value);
            }

            var obfuscated = value.Substring(0, accoutValueInit) +
                           ObfuscateKey(value.Substring(accoutValueInit, accoutValueEnd - accoutValueInit)) +
                           value.Substring(accoutValueEnd);

            return obfuscated;
        }

        /// <summary>
        /// The line is already trimmed, so indented comments are also recognised as comments.
        /// </summary>
        static bool IsValidLine(string line)
        {
            return !string.IsNullOrEmpty(line)
                && !line.StartsWith(START_COMMENT_STRING)
                && line.Contains(KEY_VALUE_SEPARATOR.ToString());
        }

        /// <summary>
        /// "yes" and "no" match in any letter case. Any other text goes to bool.Parse, which
        /// accepts true/false in any case and throws on everything else, including null.
        /// </summary>
        static bool GetBoolValueFromString(string highPerfomanceModeValue)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(highPerfomanceModeValue, "yes"))
            {
                return true;
            }
            if (StringComparer.OrdinalIgnoreCase.Equals(highPerfomanceModeValue, "no"))
            {
                return false;
            }
            return bool.Parse(highPerfomanceModeValue);
        }

        /// <summary>
        /// Both a missing key and an empty value yield defaultValue.
        /// </summary>
        static string GetValueUsingDefault(
            string key,
            string defaultValue,
            Dictionary<string, string> parameters)
        {
            string foundValue;
            if (!parameters.TryGetValue(key, out foundValue) || string.IsNullOrEmpty(foundValue))
            {
                return defaultValue;
            }

            return foundValue;
        }

        /// <summary>
        /// For example, "2" gives 2 * 1073741824 = 2147483648 bytes, while "0" or a negative number
        /// means no limit and gives Int64.MaxValue. Non-numeric text throws out to ParseFile's
        /// catch.
        /// </summary>
        static long GetBlobDataSize(string settingValue)
        {
            long blobDataFileSizeInGigabytes = long.Parse(settingValue);

            if (blobDataFileSizeInGigabytes <= 0)
            {
                return Int64.MaxValue;
            }

            return GigabytesToBytes(blobDataFileSizeInGigabytes);
        }

        public static long GigabytesToBytes(long gigabyteSize)
        {
            // The long operand makes the multiplication 64-bit, so values of 2 GB and above do not
            // overflow the int constant.
            return Convert.ToInt64(gigabyteSize * GIGABYTE_SIZE);
        }

        /// <summary>
        /// Integer division drops partial gigabytes. For example, 1610612736 bytes (1.5 GB) gives
        /// 1. The unlimited size, Int64.MaxValue, gives 0, which GetBlobDataSize reads back as
        /// unlimited.
        /// </summary>
        public static int BytesToGigabytes(long byteSize)
        {
            if (byteSize == Int64.MaxValue)
                return 0;

            // Convert.ToInt32 throws OverflowException when the quotient exceeds Int32.MaxValue
            // gigabytes.
            return Convert.ToInt32(byteSize / GIGABYTE_SIZE);
        }

        /// <summary>
        /// This is the only static field that is not a constant; ParseFile and LogConfiguration
        /// both write through it.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger(typeof(FsConfParser));

        /// <summary>
        /// These key names are shared by WriteFile, ParseFile and LogConfiguration. Renaming one
        /// changes the file format, and existing files stop matching it.
        /// </summary>
        const string BASE_PATH = "basepath";
        const string BLOBS_PATH = "blobspath";
        const string PREFIX = "prefix";
        const string SUFFIX = "suffix";
        const string MAX_CACHED_TREES = "maxcachedtrees";
        const string MAX_CACHES_SIZE_IN_GB = "maxcachessizeingb";
        const string MAX_CACHES_SIZE_PERCENT_TO_FREE = "maxcachessizefreepercent";
        const string BLOB_DATA_FILE_SIZE = "datafilesize";
        const string HIGH_PERFORMANCE_MODE_ENABLED = "highperf";
        const string ENABLE_CACHES = "enablecaches";

        const string CLEANING_TEMP_PATH = "cleaningtemppath";

        //CLOUD PROVIDERS
        const string CLOUD_BLOB_WRITE_CACHE_PATH = "cloudblobwritecache";
        const string CLOUD_BLOB_READ_CACHE_PATH = "cloudblobreadcache";
        const string CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB = "cloudblobreadcachemaxsizeingb";
        const string CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN = "cloudblobreadcacherebuildperiodintimespan";
        const string CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN = "cloudblobreadcacheautosaveperiodintimespan";
        const string CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN =
            "cloudblobreadcachesizelimitcleanperiodintimespan";
        const string CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN =
            "cloudblobreadcacheoutofdiskcleanperiodintimespan";

        //AWS
        internal const string CLOUD_ACCESS_KEY_ID_S3 = "cloudaccesskeyids3";
        internal const string CLOUD_SECRET_ACCESS_KEY_S3 = "cloudsecretaccesskeys3";
        internal const string CLOUD_REGION_KEY_S3 = "cloudregions3";
        internal const string CLOUD_BUCKET_S3 = "cloudbuckets3";

        //AZURE
        internal const string CLOUD_CONNECTION_STRING_AZURE = "cloudconnectionstringazure";

        //THROTTLE BLOBS
        internal const string CLOUD_GLOBAL_BLOB_THROTTLE_KEY = "cloudglobalblobthrottle";
        const string CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY = "clouddownloadblobthrottle";
        const string CLOUD_EXIST_BLOB_THROTTLE_KEY = "cloudexistblobthrottle";
        const string CLOUD_UPLOAD_BLOB_THROTTLE_KEY = "clouduploadblobthrottle";
        const string CLOUD_DELETE_BLOB_THROTTLE_KEY = "clouddeleteblobthrottle";

        //GOOGLE
        internal const string GOOGLE_CLOUD_PRIVATE_KEY_FILE = "googlecloudprivatekeyfile";
        internal const string GOOGLE_CLOUD_BUCKET_KEY = "googlecloudbucket";
        const string GOOGLE_CLOUD_USE_HTTP_API = "googlecloudusehttpapi";

        //PRIVATE CLOUD
        internal const string USE_ORGANIZATIONS = "useorganizations";
        internal const string SERVER_ID_KEY = "serverid";

        //FOR TESTING
        internal const string IS_50K_USERS_TEST = "50kuserstest";

        // DELETE REPOS ON SCHEDULE
        internal const string DELETE_REPOS_ON_SCHEDULE = "deletereposonschedule";
        internal const string DELETE_REPOS_ON_SCHEDULE_GRACE_PERIOD_DAYS = "deletereposonschedulegraceperioddays";

        const string START_COMMENT_STRING = "#";
        const char KEY_VALUE_SEPARATOR = '=';
        const string AZURE_ACCOUNTKEY_TAG = "AccountKey=";
        const string AZURE_TAG_SEPARATOR = ";";
        /// <summary>
        /// This is 1073741824, which fits in an int; the gigabyte helpers rely on it for
        /// conversions in both directions.
        /// </summary>
        const int GIGABYTE_SIZE = 1024 * 1024 * 1024;
        /// <summary>
        /// The same value sets both how many leading characters the masking keeps and how many 'x'
        /// characters it appends.
        /// </summary>
        const int KEY_PREFIX_LEN = 8;
    }
}
