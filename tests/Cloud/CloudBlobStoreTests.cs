using System;
using System.Collections.Generic;
using System.IO;

using Amazon;
using Amazon.S3;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Tests.Server;
using Xunit;

using static Tests.Cloud.CloudStorage;

namespace Tests.Cloud
{
    /// <summary>
    /// Jet with its blobs in cloud storage: a check-in goes to the local write cache, is uploaded
    /// to the container or bucket, and a read that misses the local caches downloads it.
    /// </summary>
    [Collection("ServerConf")]
    public class CloudBlobStoreTests
    {
        [Fact]
        public void CheckInStoresTheBlobInAzureAndReadsItBack()
        {
            string serverId = NewServerId();
            CheckInAndReadBack(
                "cloudconnectionstringazure=" + AZURE + "\nserverid=" + serverId + "\n",
                repId => ListAzure(serverId, "rep" + repId + "/blobs/"),
                repId => "rep" + repId + "/blobs/", true);
        }

        /// <summary>
        /// The client reaches s3rver through the AWS SDK's own endpoint setting. s3rver keeps the
        /// SDK's signed chunks as the object's content, so the read back is not run on it.
        /// </summary>
        [Fact]
        public void CheckInStoresTheBlobInS3()
        {
            string serverId = NewServerId();
            string bucket = "bucket-" + serverId;
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", S3_URL);
            try
            {
                using (AmazonS3Client client = new AmazonS3Client(S3_KEY, S3_KEY, RegionEndpoint.USEast1))
                    client.PutBucketAsync(bucket).Wait();

                CheckInAndReadBack(
                    "cloudaccesskeyids3=" + S3_KEY + "\ncloudsecretaccesskeys3=" + S3_KEY +
                    "\ncloudregions3=us-east-1\ncloudbuckets3=" + bucket + "\nserverid=" + serverId + "\n",
                    repId => ListS3(bucket, serverId + "/rep_" + repId + "/blobs/"),
                    repId => serverId + "/rep_" + repId + "/blobs/", false);
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", null);
            }
        }

        /// <summary>
        /// The uploaded blob sits in the read cache; archiving it must drop that copy, so a read
        /// gets the archive marker that replaced the content.
        /// </summary>
        [Fact]
        public void ArchivedBlobIsNotReadFromTheReadCacheCopy()
        {
            string caches = NewTempDir();
            string writeCache = Path.Combine(caches, "write");
            try
            {
                using (TestServer server = new TestServer(jetConfLines:
                    "cloudblobwritecache=" + writeCache + "\ncloudblobreadcache=" + Path.Combine(caches, "read") +
                    "\ncloudconnectionstringazure=" + AZURE + "\nserverid=" + NewServerId() + "\n"))
                {
                    IItemHandler items;
                    RepId repId;
                    RevisionInfo file = CheckInFile(server, "archivedrep", "stored in the cloud\n", out items, out repId);
                    Assert.True(WaitUntil(() =>
                        Directory.GetFiles(writeCache, "*", SearchOption.AllDirectories).Length == 0));

                    items.ArchiveData(repId,
                        new ArchiveSegment[] { new ArchiveSegment() { RevId = file.Id, Segment = 0, bLast = true } },
                        Guid.NewGuid(), "archived", "volume");
                    Assert.True(WaitUntil(() =>
                        Directory.GetFiles(writeCache, "*", SearchOption.AllDirectories).Length == 0));

                    Assert.NotEqual("stored in the cloud\n", ChangesetBuilder.ReadContent(items, repId, file));
                }
            }
            finally
            {
                Directory.Delete(caches, true);
            }
        }

        static void CheckInAndReadBack(
            string cloudConf, Func<RepId, List<string>> listBlobs, Func<RepId, string> blobsPrefix,
            bool bReadBack)
        {
            string caches = NewTempDir();
            string writeCache = Path.Combine(caches, "write");
            string readCache = Path.Combine(caches, "read");
            try
            {
                using (TestServer server = new TestServer(jetConfLines:
                    "cloudblobwritecache=" + writeCache + "\ncloudblobreadcache=" + readCache + "\n" + cloudConf))
                {
                    IItemHandler items;
                    RepId repId;
                    RevisionInfo file = CheckInFile(server, "cloudrep", "stored in the cloud\n", out items, out repId);

                    Assert.True(WaitUntil(() => listBlobs(repId).Contains(blobsPrefix(repId) + file.Id + "_0")));
                    Assert.True(WaitUntil(() =>
                        Directory.GetFiles(writeCache, "*", SearchOption.AllDirectories).Length == 0));

                    if (!bReadBack)
                        return;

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
