using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Loader;
using Codice.CM.Server;

using DatalayerFs;
using DatalayerFs.Backup;
using DatalayerFs.Backup.Scheduler;

using Tests.Loader;
using Tests.Server;
using Xunit;

using static Tests.Cloud.CloudStorage;

namespace Tests.Cloud
{
    /// <summary>
    /// Blobs of a Jet store with local blobs moved to cloud storage by `jetconvert upload`, and
    /// the daily backup of a repository to cloud storage.
    /// </summary>
    [Collection("ServerConf")]
    public class CloudMoveAndBackupTests
    {
        [Fact]
        public void JetConvertUploadMovesTheBlobsToAzure()
        {
            string serverId = NewServerId();
            using (TestServer server = new TestServer())
            using (new ConsoleScope())
            {
                IItemHandler items;
                RepId repId;
                RevisionInfo file = CheckInFile(server, "moved", "moved to the cloud\n", out items, out repId);

                string cloudConf = Path.Combine(server.Dir, "cloud.conf");
                File.WriteAllText(cloudConf,
                    "cloudconnectionstringazure=" + AZURE + "\nserverid=" + serverId + "\n");

                Assert.Equal(0, LoaderApp.Main(new string[] {
                    "jetconvert", "upload", "--jetconf=" + Path.Combine(server.Dir, "jet.conf"),
                    "--cloudconf=" + cloudConf }));

                Assert.Equal(
                    new[] { "rep" + repId + "/blobs/" + file.Id + "_0" },
                    ListAzure(serverId, "rep" + repId + "/blobs/"));
            }
        }

        /// <summary>
        /// The scheduler plans a day from the write activity of the day before: today's check-in
        /// is planned with tomorrow as the forced date.
        /// </summary>
        [Fact]
        public void DailyBackupUploadsTheRepositoryToAzure()
        {
            string serverId = NewServerId();
            using (TestServer server = new TestServer(jetConfLines:
                "cloudconnectionstringazure=" + AZURE + "\nserverid=" + serverId + "\n"))
            {
                IItemHandler items;
                RepId repId;
                CheckInFile(server, "backedup", "backed up\n", out items, out repId);

                // Closing the data layer writes the activity it counted down.
                Datalayer.CloseAllConnections();
                Datalayer.Initialize();

                string jetPath = Path.Combine(server.Dir, "jet");
                StorageFiles storageFiles = new StorageFiles(
                    new StorageFilePaths(jetPath, null, string.Empty, string.Empty),
                    FsConfParser.ParseFile(Path.Combine(server.Dir, "jet.conf"), jetPath).BlobDataFileMaxSize,
                    JetMode.Standard,
                    ShareFolder.BuildFromJetPath(jetPath, string.Empty, string.Empty),
                    null);

                // No organization registered: the one store of organization 0.
                using (new OrganizationsScope(string.Empty))
                {
                    BackupScheduler today = new BackupScheduler(storageFiles);
                    Call(today, "Start");
                    Call(today, "ProcessTodayBackups", DateTime.UtcNow.AddDays(1));
                    Call(today, "Stop");

                    // After a restart, the plan of another day runs at once.
                    BackupScheduler restarted = new BackupScheduler(storageFiles);
                    Call(restarted, "Start");
                    try
                    {
                        Call(restarted, "ProcessPendingBackups", DateTime.UtcNow);

                        // The copy is complete once the marker of a copy in progress is gone.
                        Assert.True(WaitUntil(() =>
                        {
                            List<string> copy = ListAzure(serverId, "rep" + repId + "/backup/");
                            return copy.Any(b => b.EndsWith("/info.dat")) &&
                                !copy.Any(b => b.EndsWith(RepositoryBackup.NOT_COMPLETED_BACKUP_FILE_NAME));
                        }));
                    }
                    finally
                    {
                        Call(restarted, "Stop");
                    }
                }
            }
        }

        static void Call(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(target, args);
        }
    }
}
