/*
 * Runs a repository backup from the server shell and streams its progress back as printed lines.
 * Run parses the organization and repository names and resolves both to ids; the repository lookup
 * runs inside the organization's context. It then builds the storage target and metadata path from
 * the file-storage configuration and starts the asynchronous backup. While the backup runs, it
 * prints a progress line through WriteProgress every DELAY_MILLISECONDS until the backup reports
 * it has finished, then prints the final error or OK.
 */
using System;
using System.Threading;

using DatalayerFs;
using Codice.CM.Data;
using Codice.Client.Common;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    class BackupCommand
    {
        /// <summary>
        /// Holds the two positional arguments of the command, in the order they are typed.
        /// </summary>
        class Parameters
        {
            internal string Organization;
            internal string Repository;
        }

        /// <summary>
        /// Every exit path ends with a command result of 0, so a caller can tell failure only from
        /// the printed text. That covers bad arguments, a missing repository, a backup error and an
        /// exception.
        /// </summary>
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                // Null unless ExtraInfo holds exactly two space-separated words.
                Parameters parameters = ParseParameters(line.ExtraInfo);
                if (parameters == null)
                {
                    printer.Print("Invalid parameters. Usage: backup orgname repname");
                    return;
                }

                DatalayerFs.Backup.RepositoryBackup backup = new DatalayerFs.Backup.RepositoryBackup();

                IGetOrganizationId organization = Organizations.Get();
                // The numeric organization id is what the storage builder and the metadata path
                // are keyed on. Besides this lookup, the name is used only to run the repository
                // query in the organization's context.
                uint organizationId = organization.GetOrganizationId(parameters.Organization);

                var repositoryId = ExecuteInOrganizationContext.Execute(
                    parameters.Organization,
                    () => Datalayer.Fs().GetRepositoryQuery().GetRepositoryId(parameters.Repository));

                // Comparing against RepId.Invalid stops the command before any configuration is
                // read or any storage is built.
                if (repositoryId.Equals(Codice.CM.Common.RepId.Invalid))
                {
                    printer.Print("The repository '{0}' does not exist.", parameters.Repository);
                    return;
                }

                printer.Print(
                    "Starting backup for organization {0}, repository {1}",
                    organizationId, repositoryId.ToString());

                // The fs configuration file is read again on every run, with the default storage
                // directory supplied to the parser.
                FsConf fsConf =
                    FsConfParser.ParseFile(ServerConf.Get().GetFsConfFilePath(),
                        DefaultJetStorageDirectoryPath.Get());

                StorageFilePaths storagePath = new StorageFilePaths(
                    fsConf.BasePath, fsConf.BlobsPath, fsConf.Prefix, fsConf.Suffix);

                var storage = DatalayerFs.Backup.BuildBackupStorage.Build(
                    fsConf, organizationId, repositoryId);

                string metadataPath = storagePath.GetRepositoryBaseMetadataPath(
                    organizationId, repositoryId);

                // The start time is taken in UTC and a default token is passed, so this command
                // gives no way to cancel the backup.
                var task = backup.BackupRepositoryAsync(
                    DateTime.UtcNow,
                    metadataPath,
                    storage,
                    default(CancellationToken));

                // Progress is sampled every 500 ms, so a backup that finishes between samples
                // leaves the loop without a final sample; progress is printed once more after the
                // error check.
                while (!backup.IsFinished())
                {
                    WriteProgress(backup.GetProgress(), printer);
                    System.Threading.Thread.Sleep(DELAY_MILLISECONDS);
                }

                // Wait rethrows a faulted task's failure, which the catch below prints as an Error
                // line.
                task.Wait();

                var progress = backup.GetProgress();
                // A failure reported through the progress object replaces the final progress and
                // OK lines.
                if (progress.Error != null)
                {
                    printer.Print("Error: {0}", progress.Error.Message);
                    return;
                }

                WriteProgress(backup.GetProgress(), printer);
                printer.Print("OK");
            }
            catch (Exception ex)
            {
                printer.Print("Error: {0}", ex.Message);
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        static void WriteProgress(
            DatalayerFs.Backup.RepositoryBackup.Progress progress,
            ProcessChannelPrinter printer)
        {
            // Nothing is printed until the total size is known, which also keeps both divisions
            // below from dividing by zero.
            if (progress.TotalBytes == 0)
                return;

            // Truncates toward zero: 250 of 1000 bytes gives 25, and 999 of 1000 gives 99, so 100
            // appears only once every byte is uploaded.
            int percentageBytes =
                (int)(((float)progress.TotalUploadedBytes / (float)progress.TotalBytes) * 100);

            // Projects the total duration linearly from the upload rate. With 1000 total bytes,
            // 250 uploaded and 4000 ms elapsed, the estimate is 1000 * 4000 / 250 = 16000 ms.
            // Before any byte is uploaded the estimate is 0.
            long totalTimeEstimate = (progress.TotalUploadedBytes == 0) ? 0 :
                progress.TotalBytes * progress.ElapsedMilliseconds / progress.TotalUploadedBytes;

            TimeSpan elapsedTime = TimeSpan.FromMilliseconds(
                progress.ElapsedMilliseconds);

            // Continuing that example, 16000 - 4000 ms leaves 12 seconds, printed as 00:00:12.
            TimeSpan remainingTime =
                TimeSpan.FromMilliseconds(totalTimeEstimate) - elapsedTime;

            string timeFormat = @"hh\:mm\:ss";
            printer.Print(
                "Uploaded {0} of {1} ({2}%). Elapsed: {3}, Remaining: {4}",
                SizeConverter.ConvertToSizeString(progress.TotalUploadedBytes),
                SizeConverter.ConvertToSizeString(progress.TotalBytes),
                percentageBytes,
                elapsedTime.ToString(timeFormat),
                remainingTime.ToString(timeFormat));
        }

        /// <summary>
        /// Splits on spaces after trimming and drops empty entries, so repeated spaces between the
        /// names are accepted; tabs are not separators.
        /// </summary>
        static Parameters ParseParameters(string line)
        {
            string[] parameters = line.Trim().Split(
                " ", StringSplitOptions.RemoveEmptyEntries);

            if (parameters.Length != 2)
                return null;

            return new Parameters()
            {
                Organization = parameters[0],
                Repository = parameters[1]
            };
        }

        const int DELAY_MILLISECONDS = 500;
    }
}
