/*
 * Recursively deletes an organization's folder under a base path, retrying failed attempts until
 * the folder is gone or a time limit passes, and then logs an error.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

namespace DatalayerFs
{
    internal static class DeleteOrganizationDirectory
    {
        internal static void Delete(
            uint orgId,
            string basePath)
        {
            // Org id 0 or an empty base path is ignored without logging.
            if (orgId == 0 || string.IsNullOrEmpty(basePath))
                return;

            string orgDir = Path.Combine(
                basePath,
                OrganizationFolder.Get(orgId));

            // Elapsed time is measured with TickCount, and the int subtraction below stays correct
            // across its wraparound in an unchecked context.
            int startTick = Environment.TickCount;

            while (Directory.Exists(orgDir) && IsOperationTimeLimitNotExceeded(startTick))
            {
                try
                {
                    Directory.Delete(orgDir, true);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "Unable to delete organization directory '{0}': {1}",
                        orgDir,
                        ex.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);

                    mLog.WarnFormat("Retrying delete of '{0}'...", orgDir);
                    // With a 2000 ms limit and 100 ms pauses, roughly twenty attempts fit, and
                    // fewer if each delete itself takes time.
                    Thread.Sleep(THROTTLE_MS);
                    continue;
                }

                // Success exits here and skips the final error log.
                return;
            }

            mLog.ErrorFormat(
                "Couldn't delete organization directory '{0}' after {1} ms.",
                orgDir,
                OPERATION_TIME_LIMIT_MS);
        }

        static bool IsOperationTimeLimitNotExceeded(int startTick)
        {
            return Environment.TickCount - startTick < OPERATION_TIME_LIMIT_MS;
        }

        const int OPERATION_TIME_LIMIT_MS = 2000;
        const int THROTTLE_MS = 100;

        static readonly ILog mLog =
            LogManager.GetLogger("datalayerfs");
    }
}
