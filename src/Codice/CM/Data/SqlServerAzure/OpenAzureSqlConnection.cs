/*
 * Opens a connection and retries only errors that SqlServerAzureTransientError treats as
 * transient, with a quadratic backoff. Other errors, and any failure past the retry limit, are
 * rethrown unchanged.
 */
using System;
using System.Data;
using System.Threading;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data.SqlServerAzure
{
    internal static class OpenAzureSqlConnection
    {
        internal static void WithRetries(IDbConnection conn, ILog log)
        {
            const int MAX_ATTEMPTS = 4;

            int connectionAttempts = 1;
            while (true)
            {
                try
                {
                    conn.Open();
                    break;
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log.DebugFormat("Open SQL connection attempt {0} failed with error: {1}",
                            connectionAttempts, ex.Message);

                    // Attempts start at 1 and this check follows the logging, so Open runs at most
                    // five times, with sleeps of 200, 800, 1800 and 3200 ms between the tries.
                    if (connectionAttempts > MAX_ATTEMPTS)
                        throw;

                    if (!SqlServerAzureTransientError.IsTransientError(ex))
                        throw;

                    Thread.Sleep(connectionAttempts * connectionAttempts * 200);
                    connectionAttempts++;
                    continue;
                }
            }
        }
    }
}
