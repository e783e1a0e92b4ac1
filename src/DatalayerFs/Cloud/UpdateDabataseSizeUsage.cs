/*
 * Periodically measures the on-disk size of each organization's database folder under jetBasePath
 * and saves it through UsagePerRepositoryFile. Start creates a Timer whose first tick comes after
 * 10 minutes and then every 30 minutes. Each tick walks every organization the provider returns.
 * It records the total size of the repositories folders, plus one entry for each rep_ or deleted_
 * folder. Errors are caught per organization, so one failing folder does not stop the others, and
 * Stop halts the timer.
 */
using System;
using System.IO;
using System.Threading;

using static Codice.Client.Common.FsReader;
using Codice.CM.Server;
using Codice.CM.Server.Azure.Usage;
using Codice.CM.Server.Cloud;
using static Codice.CM.Server.OrganizationContext;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal class UpdateDabataseSizeUsage
    {
        internal static UpdateDabataseSizeUsage Start(string jetBasePath, IOrganizationsProvider organizationsProvider, IGetOrganizationId getOrganizationId)
        {
            // System.Threading.Timer runs this callback on a thread-pool thread. The catch keeps
            // an exception from escaping there, where it would end the process.
            var updateThread = new System.Threading.Timer((e) =>
            {
                try
                {
                    Update(jetBasePath, organizationsProvider, getOrganizationId);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error updating the metadata usage {0}", ex.Message);
                }
            },
            null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30));

            // The instance exists only to hold the timer so that Stop can later disable it.
            return new UpdateDabataseSizeUsage(updateThread);
        }

        private UpdateDabataseSizeUsage(Timer timer)
        {
            mTimer = timer;
        }

        /// <summary>
        /// A second call is a no-op because of the null check. Change(Infinite) prevents further
        /// ticks before Dispose, although a callback already running can still finish.
        /// </summary>
        internal void Stop()
        {
            if (mTimer == null)
                return;

            mTimer.Change(Timeout.Infinite, 0);
            mTimer.Dispose();
            mTimer = null;
        }

        private static void Update(string jetBasePath, IOrganizationsProvider organizationsProvider, IGetOrganizationId getOrganizationId)
        {
            // Unchecked int subtraction of TickCount values gives the right elapsed milliseconds
            // even across the counter's wraparound.
            int start = Environment.TickCount;
            IFsNodeReader fsReader = Codice.Client.Common.FsNodeReaders.DefaultFsNodeReader.GetDefaultReader();
            foreach (string organization in organizationsProvider.GetOrganizations())
            {
                UpdateOrganizationSize(organization, jetBasePath, organizationsProvider, getOrganizationId, fsReader);
            }
            mLog.InfoFormat("Organizations database size updated in {0} ms", Environment.TickCount - start);
        }

        private static void UpdateOrganizationSize(string organization, string jetBasePath, IOrganizationsProvider organizationsProvider, IGetOrganizationId getOrganizationId, IFsNodeReader fsReader)
        {
            int start = Environment.TickCount;
            try
            {
                // The folder is jetBasePath combined with org_<id>, using the id resolved from the
                // organization name.
                string organizationFolder = Path.Combine(
                    jetBasePath, OrganizationFolder.Get(getOrganizationId.GetOrganizationId(organization)));

                OrganizationDbSize dbSize = CalculateOrganizationDbSize(organization, organizationFolder, fsReader);

                UsagePerRepositoryFile.SaveOrganizationDbSize(
                    getOrganizationId.GetOrganizationId(organization),
                    dbSize);

                mLog.InfoFormat("Organization '{0}' database size updated in {1} ms", organization, Environment.TickCount - start);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error updating database size for organization '{0}'. Error: {1}", organization, ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Only direct child directories of the organization folder are considered. The three
        /// prefix checks are independent ifs; "repositories" and "rep_" ignore case, while
        /// "deleted_" is case-sensitive. RepositoriesUsedSizeInB is assigned rather than added to,
        /// so if several folders match, the last one enumerated wins.
        /// </summary>
        private static OrganizationDbSize CalculateOrganizationDbSize(string organization, string organizationFolder, IFsNodeReader fsReader)
        {
            OrganizationDbSize result = new OrganizationDbSize();
            result.Organization = organization;

            foreach (Codice.Client.Common.FsNode node in fsReader.GetDirectoryChildren(organizationFolder))
            {
                if (!node.IsDir)
                    continue;

                if (string.IsNullOrEmpty(node.Name))
                    continue;

                if (node.Name.StartsWith("repositories", StringComparison.OrdinalIgnoreCase))
                {
                    result.RepositoriesUsedSizeInB = CalculateDirectorySize(Path.Combine(organizationFolder, node.Name), fsReader);
                }

                if (node.Name.StartsWith("deleted_"))
                {
                    // The repository id is parsed from the rest of the folder name after the
                    // "deleted_" prefix.
                    result.RepositoryDbSizes.Add(new RepositoryDbSize
                    {
                        RepositoryId = RepIdParser.GetRepIdFromDirName(node.Name.Substring("deleted_".Length)),
                        UsedSizeInB = CalculateDirectorySize(Path.Combine(organizationFolder, node.Name), fsReader)
                    });
                }

                if (node.Name.StartsWith("rep_", StringComparison.OrdinalIgnoreCase))
                {
                    result.RepositoryDbSizes.Add(new RepositoryDbSize
                    {
                        RepositoryId = RepIdParser.GetRepIdFromDirName(node.Name),
                        UsedSizeInB = CalculateDirectorySize(Path.Combine(organizationFolder, node.Name), fsReader)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Sums file sizes recursively through every subdirectory. For example, a folder holding
        /// files of 10 and 20 bytes and a subfolder with a 5-byte file gives 35.
        /// </summary>
        private static ulong CalculateDirectorySize(string dirPath, IFsNodeReader fsReader)
        {
            ulong dataSize = 0;
            foreach (Codice.Client.Common.FsNode node in fsReader.GetDirectoryChildren(dirPath))
            {
                if (!node.IsDir)
                {
                    dataSize += (ulong)node.Size;
                    continue;
                }

                dataSize += CalculateDirectorySize(Path.Combine(dirPath, node.Name), fsReader);
            }
            return dataSize;
        }

        Timer mTimer;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
