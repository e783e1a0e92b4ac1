/*
 * Implements the jetconvert loader subcommand: it parses arguments, loads the jet configuration,
 * and then either shrinks a blob folder or uploads every repository's blobs to one cloud provider.
 * For upload, GetCloudUploader turns a key=value file into a provider-specific uploader plus a
 * throttle and a disposable client. ConvertToCloudWithProgress runs the dump on a worker thread
 * through ConsoleThreadWaiter while the main thread redraws the BuildProgress line. Cleanup runs
 * after the worker ends: the uploader is stopped, failures become return code -1, the client and
 * throttle are disposed and the write cache folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Amazon.S3;
using Azure.Storage.Blobs;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;

using DatalayerFs;
using DatalayerFs.Serializers;
using DatalayerFs.Cloud.Azure;
using DatalayerFs.Cloud.S3;
using DatalayerFs.Cloud.Google;
using static DatalayerFs.Cloud.UploadWriteCacheToCloud;

namespace Codice.CM.Loader.JetConvert
{
    internal static class JetConvertToCloudBlobCommand
    {
        /// <summary>
        /// Returns 0 after printing help, the Shrink result for shrink, and otherwise 0 or -1 from
        /// the upload. Help is also shown when no subcommand arguments are given at all.
        /// </summary>
        internal static int Run(LoaderArguments sargs)
        {
            JetConvertArgs args = JetConvertArgs.Parse(sargs.SubcommandArguments);

            if (args.ShowHelp || sargs.SubcommandArguments.Length == 0)
            {
                PrintUsage();
                return 0;
            }

            // An unset or nonexistent --jetconf silently falls back to jet.conf in the server
            // path.
            string jetConfFilePath = GetJetConfFilePath(args.JetConfPath);

            FsConf conf = FsConfParser.ParseFile(
                jetConfFilePath, 
                storageDirectoryPath: DefaultJetStorageDirectoryPath.Get());

            // Shrink needs only the parsed jet.conf and returns before any cloud configuration is
            // read, so no --cloudconf is required for it.
            if (args.IsShrinkSubCommand)
            {
                return Shrink.ToBackupDir(
                    args.ShrinkSourcePath, 
                    args.ShrinkDestinationPath, 
                    conf.BlobDataFileMaxSize);
            }

            // Without --cachepath, a fresh GUID-named folder under the temp path is used. Either
            // way, the folder is deleted recursively at the end, so a user-given path loses all
            // its contents.
            string writeCacheBasePath = string.IsNullOrWhiteSpace(args.WriteCachePath) ?
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) : args.WriteCachePath;

            IDisposable cloudClientApi;
            SemaphoreSlim throttle;

            // cloudClientApi and throttle may come back null; the follow-up checks each before
            // disposing.
            IUploadToCloud cloudUploader = GetCloudUploader(
                args.CloudConfigFile,
                out cloudClientApi,
                out throttle);

            // GetCloudUploader returns null only when no provider key is set, so this stops the
            // command before anything is read or uploaded.
            CmAssert.AssertFalse(cloudUploader == null, "At least a cloud provider must be configured.");

            mLog.DebugFormat("jetconvert jet.conf file:  [{0}]", jetConfFilePath);
            mLog.DebugFormat("jetconvert tmp cache path: [{0}]", writeCacheBasePath);

            StorageFilePaths filePaths = new StorageFilePaths(
                conf.BasePath, conf.BlobsPath, conf.Prefix, conf.Suffix);

            ShareFolder repositoriesFolder = ShareFolder.BuildFromJetPath(
                conf.BasePath, conf.Prefix, conf.Suffix);

            // The upload reads repositories for organization id 0 with no Organizations object;
            // orgId flows unchanged into every file lookup and upload.
            Organizations organizations = null;
            uint orgId = 0;

            StorageFiles storageFiles = new StorageFiles(
                filePaths, conf.BlobDataFileMaxSize, 
                JetMode.Standard, repositoriesFolder, organizations);

            return ConvertToCloudWithProgress(
                orgId, storageFiles, writeCacheBasePath, cloudUploader,
                cloudClientApi, throttle, args.MaxBucketUploadRequests);
        }

        static void PrintUsage()
        {
            Console.WriteLine("WARNING: You should run 'plasticd jetconvert' with the server stopped.");

            Console.WriteLine("Usage:");
            Console.WriteLine("      plasticd jetconvert upload --cloudconf=<PATH_TO_CLOUD_SETTINGS_CONF_FILE> [OPTIONAL_ARGS]");
            Console.WriteLine("");
            Console.WriteLine("          Uploads all the blobs in the local jet server to the specified cloud provider:");
            Console.WriteLine("          Amazon S3, Azure or Google Cloud.");
            Console.WriteLine("          This command does not modify the local jet blobs.");
            Console.WriteLine("");
            Console.WriteLine("          * OPTIONAL_ARGS:");
            Console.WriteLine("              --jetconf=<PATH_TO_JET.CONF_FILE> : Path to jet.conf. Otherwise, default jet.conf is used.");
            Console.WriteLine("");
            Console.WriteLine("              --cachepath=<TMP_STAGING_DIR>     : Temp dir to dump local blobs. The upload to cloud ");
            Console.WriteLine("                                                  picks the blobs from this staging dir.");
            Console.WriteLine("                                                  If no dir is specified, a tmp dir is created.");
            Console.WriteLine("");
            Console.WriteLine("           --maxbucket=<INTEGER>                : Limit of requests to upload in a block. Default: 50. Max: 5000");
            Console.WriteLine("");
            Console.WriteLine("          * REMARKS:");
            Console.WriteLine("              PATH_TO_CLOUD_SETTINGS_CONF_FILE  : A 'key=value' per line config file to set the required");
            Console.WriteLine("                                                  cloud provider config parameters.");
            Console.WriteLine("                                                  A valid 'serverid' parameter to identify this server ");
            Console.WriteLine("                                                  in the remote storage is required");
            Console.WriteLine("                                                  Keys required per provider:");
            Console.WriteLine("                                                  Amazon : 'cloudaccesskeyids3, cloudsecretaccesskeys3, cloudbuckets3, cloudregions3, serverid' ");
            Console.WriteLine("                                                  Azure  : 'cloudconnectionstringazure, serverid' ");
            Console.WriteLine("                                                  Google : 'googlecloudbucket, googlecloudprivatekeyfile, serverid' ");
            Console.WriteLine("");
            Console.WriteLine("");
            Console.WriteLine("      plasticd jetconvert shrink --blobssource=<LOCAL_JET_BLOB_FOLDER> --blobsdestination<DESTINATION_FOLDER>");
            Console.WriteLine("                                 [--jetconf=<PATH_TO_JET.CONF_FILE>]");
            Console.WriteLine("");
            Console.WriteLine("          This command shrinks a local jet blob folder into <DESTINATION_FOLDER>.");
            Console.WriteLine("          The blobs and indexes in the DESTINATION_FOLDER will contains just comments.");
            Console.WriteLine("          LOCAL_JET_BLOB_FOLDER files aren't modified this way.");
            Console.WriteLine("          Run this command after 'plasticd jetconvert upload' and replace LOCAL_JET_BLOB_FOLDER by ");
            Console.WriteLine("          DESTINATION_FOLDER to reduce the amount of storage drastically in your plastic jet server.");
            Console.WriteLine("");
            Console.WriteLine("              --jetconf=<PATH_TO_JET.CONF_FILE> : Path to jet.conf. Otherwise, default jet.conf is used.");
            Console.WriteLine("");
        }

        static int ConvertToCloudWithProgress(
            uint orgId,
            StorageFiles storageFiles,
            string writeCacheBasePath,
            IUploadToCloud cloudUploader,
            IDisposable cloudClientApi,
            SemaphoreSlim throttle,
            int maxNumOfBucketUploadRequests)
        {
            // pendingFiles is written by the worker and read by the follow-up after the worker has
            // ended. returnCode is returned only after Execute, when both lambdas have finished.
            int returnCode = 0;
            int pendingFiles = 0;

            // The uploader starts before the dump, so blobs queued by DumpBlobs can be consumed
            // while later repositories are still being read.
            UploadToCloud uploadToCloud = UploadToCloud.StartNew(
                cloudUploader, maxNumOfBucketUploadRequests);

            JetToCloudBlobs jetToCloudDumper = new JetToCloudBlobs();

            System.Diagnostics.Stopwatch elapsed = new System.Diagnostics.Stopwatch();

            ConsoleThreadWaiter waiter = new ConsoleThreadWaiter();
            waiter.Execute(
                () =>
                {
                    elapsed.Start();

                    List<RepositoryRow> repositories =
                        RepositoryReader.ReadAll(storageFiles.GetRepositoriesFile(orgId));

                    jetToCloudDumper.Dump(
                        orgId, repositories, storageFiles,
                        uploadToCloud, writeCacheBasePath);

                    // The stopwatch is stopped only after every queued upload has been waited for,
                    // which is what BuildProgress reads as the upload having finished.
                    uploadToCloud.WaitForFinish();
                    elapsed.Stop();

                    // Files still in the cache after the wait count as not uploaded. If the dump
                    // throws earlier, this line is skipped and the count stays 0, leaving the
                    // error to the exception check.
                    pendingFiles = Directory.GetFiles(
                        writeCacheBasePath, "*", SearchOption.AllDirectories).Length;
                },
                () =>
                {
                    // A final redraw ends the in-place line with the finished totals before the
                    // report messages start on new lines.
                    Console.Write("\r" + BuildProgress.For(
                        jetToCloudDumper.GetStatus(), uploadToCloud.GetStatus(), elapsed));

                    Console.WriteLine("\r");

                    // Stop is called with a 10 second limit in every case, both after a completed
                    // wait and when the worker failed before reaching it.
                    uploadToCloud.Stop(TimeSpan.FromSeconds(10));

                    if (pendingFiles > 0)
                    {
                        // Any pending file marks the run as failed, even when no exception was
                        // captured.
                        returnCode = -1;
                        string message = string.Format(
                            "Something wrong happened. There were {0} ", pendingFiles) +
                            "pending to be uploaded.";
                        Console.WriteLine(message);
                        mLog.Error(message);
                    }

                    // Exception is set on the worker thread and read here after that thread has
                    // ended. The check therefore sees any failure from reading repositories,
                    // dumping, the upload wait or the cache count.
                    if (waiter.Exception != null)
                    {
                        returnCode = -1;
                        string message = string.Format(
                            "An error occurred when migrating the repos to the cloud:{0}",
                                waiter.Exception.Message);
                        Console.WriteLine(message);
                        mLog.Error(message);
                        mLog.DebugFormat("StackTrace: {0}", waiter.Exception.StackTrace);
                    }

                    // Only the S3 and Google branches hand out a client as cloudClientApi; it is
                    // disposed after Stop has returned.
                    if (cloudClientApi != null)
                        cloudClientApi.Dispose();

                    if (throttle != null)
                        throttle.Dispose();

                    // Runs even when errors were reported; a deletion failure is only logged.
                    SafeDeleteWriteCachePath(writeCacheBasePath);
                },
                () => 
                {
                    // Each tick rebuilds the line from fresh snapshots of both sides, and the
                    // carriage return redraws it in place.
                    string message = BuildProgress.For(
                        jetToCloudDumper.GetStatus(), uploadToCloud.GetStatus(), elapsed);

                    if (string.IsNullOrEmpty(message))
                        return;

                    Console.Write("\r" + message);
                });

            return returnCode;
        }

        static string GetJetConfFilePath(string jetConfPathFromArgs)
        {
            if (File.Exists(jetConfPathFromArgs))
                return jetConfPathFromArgs;

            // File.Exists returns false for null or empty input, so a missing --jetconf argument
            // lands here.
            return Path.Combine(ServerPath.Get(), "jet.conf");
        }

        /// <summary>
        /// Chooses at most one provider, checked in the order Azure, S3, Google, and returns null
        /// when none of their keys is set. Configuration errors surface as CmAssert failures before
        /// any client is built: a missing or nonexistent --cloudconf file, an invalid serverid, or
        /// keys for more than one provider. The out parameters give the caller what it must dispose
        /// at the end.
        /// </summary>
        static IUploadToCloud GetCloudUploader(
            string cloudConfigFile, out IDisposable cloudClientApi, 
            out SemaphoreSlim throttle)
        {
            cloudClientApi = null;
            throttle = null;

            CmAssert.AssertFalse(
                string.IsNullOrWhiteSpace(cloudConfigFile),
                "Please specify a valid cloud configuration file in the " +
                    "\"--cloudconf=<PATH>\" argument.");

            CmAssert.AssertTrue(File.Exists(cloudConfigFile),
                "The specified file in the \"--cloudconf=<PATH>\" argument " + 
                    "does not exist.");

            // Each line is read as key=value; keys absent from the file read back as empty strings
            // through CloudProviderConfig.
            Dictionary<string, string> cloudConfigParams =
                FsConfParser.GetIndexedParams(File.ReadAllLines(cloudConfigFile));

            CloudProviderConfig config = new CloudProviderConfig(cloudConfigParams);

            string serverId = config.GetString("serverid");
            CmAssert.AssertTrue(CloudFolderName.IsValidValue(serverId),
                "This command requires setting a valid 'serverid' value in the [" +
                    cloudConfigFile + "] file. \n" +
                    CloudFolderName.GetValidValueMessage(serverId));

            string azureConnection = config.GetString("cloudconnectionstringazure");
            string amazonAccessKey = config.GetString("cloudaccesskeyids3");
            string googleBucket = config.GetString("googlecloudbucket");

            string checkMessage = string.Empty;
            CmAssert.AssertTrue(
                CheckSingleCloudProvider.IsOk(
                    azureConnection, amazonAccessKey, googleBucket, out checkMessage),
                "More than one cloud provider defined: " + checkMessage);

            // One throttle, sized by cloudglobalblobthrottle with a default of 50, is shared by
            // whichever uploader is built below.
            if (!string.IsNullOrWhiteSpace(azureConnection) ||
                !string.IsNullOrWhiteSpace(amazonAccessKey) ||
                !string.IsNullOrWhiteSpace(googleBucket))
            {
                throttle = new SemaphoreSlim(
                    config.GetInt("cloudglobalblobthrottle", 50));
            }

            if (!string.IsNullOrWhiteSpace(azureConnection))
            {
                mLog.DebugFormat("jetconvert: Using Azure cloud provider.");

                BlobServiceClient blobServiceClient = BuildAzureClient.Build(azureConnection);

                return new UploadToAzure(serverId, throttle, blobServiceClient);
            }

            if (!string.IsNullOrWhiteSpace(amazonAccessKey))
            {
                mLog.DebugFormat("jetconvert: Using Amazon S3 cloud provider.");

                AmazonS3Client s3Client = BuildS3Client.BuildClient(
                    amazonAccessKey,
                    config.GetString("cloudsecretaccesskeys3"),
                    config.GetString("cloudregions3"));

                // Handed out so the follow-up in ConvertToCloudWithProgress disposes the client
                // after the uploader is stopped.
                cloudClientApi = s3Client;

                return new UploadToS3(
                    serverId,
                    config.GetString("cloudbuckets3"),
                    throttle,
                    s3Client);
            }

            if (!string.IsNullOrWhiteSpace(googleBucket))
            {
                GoogleCredential credential = GoogleCredential.FromFile(
                    config.GetString("googlecloudprivatekeyfile"));

                var client = StorageClient.Create(credential);

                cloudClientApi = client;

                // Sets a 60 second HTTP timeout on the Google client's requests.
                client.Service.HttpClient.Timeout =
                    new TimeSpan(0, 0, 60);

                return new UploadToGoogle(
                    serverId,
                    googleBucket,
                    throttle,
                    client);
            }

            return null;
        }

        /// <summary>
        /// Deletes the cache folder and everything in it. A missing folder is a no-op, and a
        /// failure is logged rather than thrown, so cleanup cannot change the command's return
        /// code.
        /// </summary>
        static void SafeDeleteWriteCachePath(string writeCacheBasePath)
        {
            if (!Directory.Exists(writeCacheBasePath))
                return;

            try
            {
                Directory.Delete(writeCacheBasePath, true);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "An error occurred when deleting the temporary cache path [{0}] - {1}",
                    writeCacheBasePath, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Plain key=value parser for the subcommand arguments. The first argument selects shrink
        /// when it equals shrink in any case. --help is matched trimmed and case-insensitively, but
        /// other keys must match exactly. Arguments without '=' and unknown keys are ignored, and a
        /// repeated key keeps its last value.
        /// </summary>
        class JetConvertArgs
        {
            internal string JetConfPath { get; private set; }
            internal string WriteCachePath { get; private set; }
            internal string CloudConfigFile { get; private set; }
            internal bool ShowHelp { get; private set; }
            internal bool IsShrinkSubCommand { get; private set; }
            internal int MaxBucketUploadRequests { get; private set; }
            internal string ShrinkSourcePath { get; private set; }
            internal string ShrinkDestinationPath { get; private set; }

            internal static JetConvertArgs Parse(string[] args)
            {
                JetConvertArgs result = new JetConvertArgs();

                if (args.Length > 0 && args[0].ToLower().Equals("shrink"))
                    result.IsShrinkSubCommand = true;

                foreach (string arg in args)
                {
                    if (arg.Trim().ToLower().Equals("--help"))
                    {
                        result.ShowHelp = true;
                        continue;
                    }

                    // Splits at the first '=', so --jetconf=a=b gives key --jetconf and value a=b.
                    int equalsIndex = arg.IndexOf('=');
                    if (equalsIndex < 0)
                        continue;

                    string key = arg.Substring(0, equalsIndex);
                    string value = arg.Substring(equalsIndex + 1, arg.Length - equalsIndex - 1);

                    if (key.Equals("--jetconf"))
                    {
                        result.JetConfPath = value;
                    }
                    else if (key.Equals("--cachepath"))
                    {
                        result.WriteCachePath = value;
                    }
                    else if (key.Equals("--cloudconf"))
                    {
                        result.CloudConfigFile = value;
                    }
                    else if (key.Equals("--maxbucket"))
                    {
                        int maxBucketNumber;

                        // A non-numeric value becomes -1, distinct from the 0 left when
                        // --maxbucket is absent; both are passed to UploadToCloud.StartNew
                        // unchanged.
                        if (!int.TryParse(value, out maxBucketNumber))
                            result.MaxBucketUploadRequests = -1;
                        else
                            result.MaxBucketUploadRequests = maxBucketNumber;
                    }
                    else if (key.Equals("--blobssource"))
                    {
                        result.ShrinkSourcePath = value;
                    }
                    else if (key.Equals("--blobsdestination"))
                    {
                        result.ShrinkDestinationPath = value;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Read-only view over the parsed key=value pairs whose lookups never throw: a missing key
        /// yields an empty string.
        /// </summary>
        class CloudProviderConfig
        {
            Dictionary<string, string> mParams;
                
            internal CloudProviderConfig(Dictionary<string, string> cloudParams)
            {
                mParams = cloudParams;
            }

            internal string GetString(string key)
            {
                string value;
                if (!mParams.TryGetValue(key, out value))
                    return string.Empty;

                return value;
            }

            /// <summary>
            /// Missing, blank or unparsable values return defaultValue: cloudglobalblobthrottle=10
            /// gives 10, while cloudglobalblobthrottle=ten gives the default.
            /// </summary>
            internal int GetInt(string key, int defaultValue)
            {
                string value = GetString(key);
                if (string.IsNullOrWhiteSpace(value))
                    return defaultValue;

                int intValue;
                if (!int.TryParse(value, out intValue))
                    return defaultValue;

                return intValue;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("jetconvert");
    }
}
