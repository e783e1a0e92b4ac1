using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Azure.Storage.Blobs;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using Tests.Server;

namespace Tests.Cloud
{
    /// <summary>
    /// The storage stand-in .ci/run starts on 127.0.0.1: azurite, the Azure blob service, reached
    /// through its development connection string.
    /// </summary>
    internal static class CloudStorage
    {
        internal const string AZURE = "UseDevelopmentStorage=true";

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

        /// <summary>
        /// The cloud edition: an organizations.conf beside the server, read again from now on
        /// (the registry reads it once per process); gone again on Dispose.
        /// </summary>
        internal class OrganizationsScope : IDisposable
        {
            internal OrganizationsScope(string content)
            {
                // As in a run of the whole suite: the handlers' statics were set outside it.
                RuntimeHelpers.RunClassConstructor(typeof(TransactionInterceptor).TypeHandle);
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
