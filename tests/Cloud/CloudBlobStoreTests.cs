using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Tests.Server;
using Xunit;

using static Tests.Cloud.CloudStorage;

namespace Tests.Cloud
{
    /// <summary>
    /// Jet with its blobs in cloud storage: a check-in goes to the local write cache, is uploaded
    /// to the container, and a read that misses the local caches downloads it.
    /// </summary>
    [Collection("ServerConf")]
    public class CloudBlobStoreTests
    {
        [Fact]
        public void CheckInStoresTheBlobInAzureAndReadsItBack()
        {
            string serverId = NewServerId();
            string caches = NewTempDir();
            string writeCache = Path.Combine(caches, "write");
            string readCache = Path.Combine(caches, "read");
            try
            {
                using (TestServer server = new TestServer(
                    "cloudblobwritecache=" + writeCache + "\ncloudblobreadcache=" + readCache +
                    "\ncloudconnectionstringazure=" + AZURE + "\nserverid=" + serverId + "\n"))
                {
                    IItemHandler items;
                    RepId repId;
                    RevisionInfo file = CheckInFile(server, "cloudrep", "stored in the cloud\n", out items, out repId);

                    Assert.True(WaitUntil(() => ListAzure(serverId, "rep" + repId + "/blobs/")
                        .Contains("rep" + repId + "/blobs/" + file.Id + "_0")));
                    Assert.True(WaitUntil(() =>
                        Directory.GetFiles(writeCache, "*", SearchOption.AllDirectories).Length == 0));

                    // The uploaded blob left the write cache for the read cache: empty that too,
                    // so the read has to download it.
                    foreach (string dir in Directory.GetDirectories(readCache))
                        Directory.Delete(dir, true);

                    Assert.Equal("stored in the cloud\n", ChangesetBuilder.ReadContent(items, repId, file));
                }
            }
            finally
            {
                Directory.Delete(caches, true);
            }
        }
    }
}
