/*
 * Stores each organization's accumulated per-user usage in a "userusage.dat" file, following the
 * same pattern as the per-repository file. Each operation holds the organization's "userusage"
 * lock while it reads the whole file, merges changes through UsagePerUserAppender and rewrites the
 * file. A missing file reads as an empty usage and is created on the first update.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server.Azure.Usage;
using Codice.LogWrapper;

namespace Codice.CM.Server.Cloud
{
    internal static class UsagePerUserFile
    {
        /// <summary>
        /// Does nothing when the file does not exist; the lock is still released by finally.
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
        /// Read, merge and write all happen while the lock is held, so concurrent updates for the
        /// same organization do not overwrite each other.
        /// </summary>
        internal static void UpdateOrganizationUsage(
            uint orgId,
            OrganizationPartialUsagePerUser partialUsage)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerUser orgUsage = ReadOrganizationUsage(filePath);

                AppendPartialUsage(partialUsage, orgUsage);

                WriteOrganizationUsage(orgUsage, filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }
            

            // The logged time includes any wait for the lock.
            mLog.DebugFormat("Update organization {0} usage per user in {1} ms", orgId, Environment.TickCount - startTime);
        }

        internal static OrganizationUsagePerUser GetOrganizationUsage(
            uint orgId)
        {
            int startTime = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            OrganizationUsagePerUser orgUsage;

            mLock.Acquire(orgId);
            try
            {
                orgUsage = ReadOrganizationUsage(filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }

            mLog.DebugFormat("Get usage per user for organization {0} in {1} ms", orgId, Environment.TickCount - startTime);

            // A missing file yields a new empty usage.
            return orgUsage;
        }

        private static void AppendPartialUsage(
            OrganizationPartialUsagePerUser partialUsage,
            OrganizationUsagePerUser usage)
        {
            int appendStart = Environment.TickCount;
            UsagePerUserAppender.AppendPartialUsage(partialUsage, usage);
            mLog.DebugFormat("Append partial usage per user for organization {0} in {1} ms", partialUsage.Organization, Environment.TickCount - appendStart);
        }

        private static OrganizationUsagePerUser ReadOrganizationUsage(
            string file)
        {
            int readStart = Environment.TickCount;

            if (!File.Exists(file))
            {
                mLog.DebugFormat("No usage per user found in file '{0}'", file);
                return new OrganizationUsagePerUser();
            }

            OrganizationUsagePerUser usage;

            byte[] bytes = File.ReadAllBytes(file);
            // Wraps the bytes in a read-only MemoryStream (writable false) with publiclyVisible
            // true, because this serializer reads from a stream rather than from a byte array.
            using (MemoryStream stream = new MemoryStream(bytes, 0, bytes.Length, false, true))
            {
                usage = OrganizationUsagePerUserSerializer.Deserialize(stream);
                mLog.DebugFormat("Read organization usage per user '{0}' in {1} ms", file, Environment.TickCount - readStart);
            }

            return usage;
        }

        private static void WriteOrganizationUsage(
            OrganizationUsagePerUser usage,
            string file)
        {
            int writeStart = Environment.TickCount;

            // FileMode.Create truncates the old file, and disposing the writer and the stream
            // flushes the full rewritten usage.
            using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    OrganizationUsagePerUserSerializer.Serialize(usage, writer);
                }
            }

            mLog.DebugFormat("Write organization usage per user '{0}' in {1} ms", file, Environment.TickCount - writeStart);
        }

        private static string GetFilePath(uint orgId)
        {
            return CloudConfigFolder.GetOrganizationFilePath(orgId, "userusage.dat");
        }

        /// <summary>
        /// Uses the "userusage" lock set, which is independent of the "usage" set in
        /// UsagePerRepositoryFile.
        /// </summary>
        private static readonly ILockPerOrganization mLock = LockPerOrganization.Build("userusage");
        private static readonly ILog mLog = LogManager.GetLogger("Cloud");
    }
}
