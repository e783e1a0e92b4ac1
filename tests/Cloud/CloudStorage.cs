using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Lock;
using Codice.CM.Server.MergeRules;

using Tests.Server;

namespace Tests.Cloud
{
    /// <summary>
    /// The storage stand-ins .ci/run starts on 127.0.0.1: azurite (Azure blobs, reached through
    /// its development connection string) and s3rver (S3).
    /// </summary>
    internal static class CloudStorage
    {
        internal const string AZURE = "UseDevelopmentStorage=true";
        internal const string S3_URL = "http://127.0.0.1:4568";
        internal const string S3_KEY = "S3RVER";

        internal static string NewServerId()
        {
            return "test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        internal static string NewTempDir()
        {
            string result = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(result);
            return result;
        }

        /// <summary>
        /// The names stored under a prefix of the container the code uses for organization 0.
        /// </summary>
        internal static List<string> ListAzure(string serverId, string prefix)
        {
            BlobContainerClient container = new BlobServiceClient(AZURE).GetBlobContainerClient(serverId);
            if (!container.Exists().Value)
                return new List<string>();

            return container.GetBlobs(prefix: prefix).Select(b => b.Name).ToList();
        }

        internal static List<string> ListS3(string bucket, string prefix)
        {
            AmazonS3Config config = new AmazonS3Config() { ServiceURL = S3_URL, ForcePathStyle = true };
            using (AmazonS3Client client = new AmazonS3Client(S3_KEY, S3_KEY, config))
            {
                return client.ListObjectsV2Async(new ListObjectsV2Request() { BucketName = bucket, Prefix = prefix })
                    .Result.S3Objects.Select(o => o.Key).ToList();
            }
        }

        /// <summary>
        /// The cloud edition: an organizations.conf beside the server, read again from now on
        /// (the registry reads it once per process); gone again on Dispose.
        /// </summary>
        internal class OrganizationsScope : IDisposable
        {
            internal OrganizationsScope(string content)
            {
                // The process-wide stores stay those of a server without organizations, as the
                // first server of the process sets them, so the servers of later tests find them.
                RuntimeHelpers.RunClassConstructor(typeof(TransactionInterceptor).TypeHandle);
                StoreMergeRulesService.Initialize(null);
                StoreLockRulesService.Initialize(null);
                File.WriteAllText(FilePath, content);
                Reset();
            }

            public void Dispose()
            {
                File.Delete(FilePath);
                Reset();
                OrganizationContext.SetOrganizationsProvider(null);
            }

            static void Reset()
            {
                typeof(Organizations).GetField("mbIsInitialized", BindingFlags.Static | BindingFlags.NonPublic)
                    .SetValue(null, false);
            }

            static readonly string FilePath = Path.Combine(ServerPath.Get(), "organizations.conf");
        }

        /// <summary>
        /// False when the condition does not hold within 30 s.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 300; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Checks a file in on a new repository; returns the file revision.
        /// </summary>
        internal static RevisionInfo CheckInFile(
            TestServer server, string repName, string content, out IItemHandler items, out RepId repId)
        {
            RepositoryInfo rep = server.CreateRepository(repName);
            items = server.Get<IItemHandler>("ItemHandler");
            repId = rep.Id;

            long csetId = new ChangesetBuilder(items, rep.Id, 0)
                .Add("file.txt", content)
                .CheckIn(server.Get<IBranchHandler>("BranchHandler").GetMainBranch(rep.Id).Id, "cloud")
                .CreatedChangesetId;

            TreeNode tree = items.GetChangesetTree(rep.Id, csetId, "/", TreeOptions.Recursive).Data;
            return tree.Children.Cast<TreeNode>().Single(n => n.Name == "file.txt").RevInfo;
        }
    }
}
