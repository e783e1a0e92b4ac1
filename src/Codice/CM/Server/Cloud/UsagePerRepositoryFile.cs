/*
 * Stores each organization's accumulated repository usage in a "usage.dat" file under the
 * organization's cloud config folder. Each operation takes that organization's lock in the "usage"
 * set and reads the whole file; a missing file reads as an empty usage. Changes are applied
 * through UsagePerRepositoryAppender and the whole file is rewritten before the lock is released,
 * so each read, change and rewrite happens while the organization's lock is held. Timings are
 * logged at debug level.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Azure.Usage;
using Codice.LogWrapper;

namespace Codice.CM.Server.Cloud
{
    public static class UsagePerRepositoryFile
    {
        public static void RemoveOrganizationRepositoryUsage(uint orgId, RepId repId)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            // Held across the read and the write, so another update for the same organization
            // cannot read the file between them and then overwrite this change.
            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository orgUsage = ReadOrganizationUsage(filePath);

                UsagePerRepositoryAppender.RemoveRepositoryUsage(repId, orgUsage);

                WriteOrganizationUsage(orgUsage, filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }

            // Logged after the lock is released, so the time includes any wait for the lock.
            mLog.DebugFormat("Delete repository {0} usage for organization {1} usage in {2} ms", repId, orgId, Environment.TickCount - startTime);
        }

        /// <summary>
        /// Does nothing when the file does not exist; the early return inside try still releases
        /// the lock through finally.
        /// </summary>
        internal static void DeleteOrganizationUsage(uint orgId)
        {
            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                if (!File.Exists(filePath))
                    return;

                File.Delete(filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }
        }

        /// <summary>
        /// Merges a partial usage into the stored totals by reading the file, appending and writing
        /// it back.
        /// </summary>
        internal static void UpdateOrganizationUsage(
            uint orgId,
            OrganizationPartialUsagePerRepository partialUsage)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository orgUsage = ReadOrganizationUsage(filePath);

                AppendPartialUsage(partialUsage, orgUsage);

                WriteOrganizationUsage(orgUsage, filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }
            

            mLog.DebugFormat("Update organization {0} usage per repository in {1} ms", orgId, Environment.TickCount - startTime);
        }

        /// <summary>
        /// After appending the sizes, it drops repository entries whose ids are absent from
        /// orgDbSize, so the file keeps only repositories that have a reported size.
        /// </summary>
        internal static void SaveOrganizationDbSize(
            uint orgId,
            OrganizationDbSize orgDbSize)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository orgUsage = ReadOrganizationUsage(filePath);

                AppendDbSize(orgDbSize, orgUsage);

                // The Select is deferred and is enumerated once, when FilterInvalidRepositories
                // builds its HashSet.
                IEnumerable<RepId> repIds = orgDbSize.RepositoryDbSizes
                    .Select(r => r.RepositoryId);

                FilterInvalidRepositories(orgUsage, repIds);

                WriteOrganizationUsage(orgUsage, filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }
            

            // Logs orgDbSize.Organization, not orgId.
            mLog.DebugFormat("Update organization {0} usage in {1} ms", orgDbSize.Organization, Environment.TickCount - startTime);
        }

        internal static OrganizationUsageSummary GetOrganizationSummary(
            uint orgId)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            OrganizationUsageSummary orgSummary;

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository orgUsage = ReadOrganizationUsage(filePath);

                // The summary is computed while the lock is held; a missing file gives the summary
                // of an empty usage.
                orgSummary = UsagePerRepositoryAppender.CalculateOrganizationSummary(orgUsage);
            }
            finally
            {
                mLock.Release(orgId);
            }

            mLog.DebugFormat("Get summary for organization {0} in {1} ms", orgId, Environment.TickCount - startTime);

            return orgSummary;
        }

        internal static OrganizationUsagePerRepository GetOrganizationUsage(
            uint orgId)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            OrganizationUsagePerRepository orgUsage;

            mLock.Acquire(orgId);
            try
            {
                orgUsage = ReadOrganizationUsage(filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }

            mLog.DebugFormat("Get usage per repository for organization {0} in {1} ms", orgId, Environment.TickCount - startTime);

            return orgUsage;
        }

        /// <summary>
        /// freedSpace is in bytes; the log divides it by 1024 with integer division, so 1,048,576
        /// shows as 1024 KB and 1,500 shows as 1 KB.
        /// </summary>
        internal static void RemoveOrganizationDataUsage(
            uint orgId,
            RepId repId,
            UInt64 freedSpace)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository orgUsage = ReadOrganizationUsage(filePath);

                UsagePerRepositoryAppender.FreeRepositorySize(repId, orgUsage, freedSpace);

                WriteOrganizationUsage(orgUsage, filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }

            mLog.DebugFormat("Remove organization {0} data usage for repository {1}: {2} KB in {3} ms", orgId, repId, freedSpace / 1024, Environment.TickCount - startTime);
        }

        private static void AppendDbSize(
            OrganizationDbSize orgDbSize,
            OrganizationUsagePerRepository usage)
        {
            int appendStart = Environment.TickCount;
            UsagePerRepositoryAppender.AppendDbSize(orgDbSize, usage);
            mLog.DebugFormat("Append DB size for organization {0} in {1} ms", orgDbSize.Organization, Environment.TickCount - appendStart);
        }

        private static void AppendPartialUsage(
            OrganizationPartialUsagePerRepository partialUsage,
            OrganizationUsagePerRepository usage)
        {
            int appendStart = Environment.TickCount;
            UsagePerRepositoryAppender.AppendPartialUsage(partialUsage, usage);
            mLog.DebugFormat("Append partial usage per repository for organization {0} in {1} ms", partialUsage.Organization, Environment.TickCount - appendStart);
        }

        /// <summary>
        /// Callers hold the organization's lock; a missing file yields a new empty usage, so the
        /// first update creates the file.
        /// </summary>
        private static OrganizationUsagePerRepository ReadOrganizationUsage(
            string file)
        {
            int readStart = Environment.TickCount;

            if (!File.Exists(file))
            {
                mLog.DebugFormat("No usage per repository found for organization in file '{0}'", file);
                return new OrganizationUsagePerRepository();
            }

            byte[] bytes = File.ReadAllBytes(file);
            OrganizationUsagePerRepository usage = OrganizationUsagePerRepositorySerializer.Deserialize(bytes);

            mLog.DebugFormat("Read organization usage per repository '{0}' in {1} ms", file, Environment.TickCount - readStart);

            return usage;
        }

        private static void WriteOrganizationUsage(
            OrganizationUsagePerRepository usage,
            string file)
        {
            int writeStart = Environment.TickCount;

            // FileMode.Create truncates any existing file, so the full usage is rewritten each
            // time; disposing the writer and the stream flushes the bytes.
            using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    OrganizationUsagePerRepositorySerializer.Serialize(usage, writer);
                }
            }

            mLog.DebugFormat("Write organization usage per repository '{0}' in {1} ms", file, Environment.TickCount - writeStart);
        }

        /// <summary>
        /// Leaves the list unchanged when it is empty or when its count equals the number of
        /// distinct ids passed in.
        /// </summary>
        private static void FilterInvalidRepositories(
            OrganizationUsagePerRepository orgUsage,
            IEnumerable<RepId> repIdsInDisk)
        {
            if (orgUsage.RepositoryUsages.Count == 0)
                return;

            // Duplicate ids in the input collapse into a single entry here.
            HashSet<RepId> repIds = new HashSet<RepId>(repIdsInDisk);

            if (orgUsage.RepositoryUsages.Count == repIds.Count)
                return;

            // We don't have any repository => we clear the list
            if (repIds.Count == 0)
            {
                orgUsage.RepositoryUsages.Clear();
                return;
            }

            // We filter out the repositories deleted
            for (int i = orgUsage.RepositoryUsages.Count - 1; i >= 0; i--)
            {
                if (!repIds.Contains(orgUsage.RepositoryUsages[i].RepId))
                    orgUsage.RepositoryUsages.RemoveAt(i);
            }
        }

        private static string GetFilePath(uint orgId)
        {
            // The same organization folder also holds "userusage.dat" written by UsagePerUserFile.
            return CloudConfigFolder.GetOrganizationFilePath(orgId, "usage.dat");
        }

        /// <summary>
        /// Uses the "usage" lock set, which is separate from the "userusage" set in
        /// UsagePerUserFile, so each file has its own lock.
        /// </summary>
        private static readonly ILockPerOrganization mLock = LockPerOrganization.Build("usage");
        private static readonly ILog mLog = LogManager.GetLogger("Cloud");
    }
}
