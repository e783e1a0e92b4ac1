/*
 * Performs a controlled stop. It pauses accepting new connections and releases file-system caches
 * unused for 30 seconds. It then polls the running calls every 500 ms, writing a 'shutdown-status'
 * line each time, until none remain or the timeout passes. Finally it closes every client
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;
using Codice.CM.Data;
using PlasticPipe.Server;

namespace Codice.CM.Server.WatchDog
{
    static class ServerShutdown
    {
        internal static void PrepareForShutdown(ProcessChannel channel, string timeoutInMs)
        {
            int startTime = Environment.TickCount;

            mLog.Debug("Shutdown: Controlled shutdown starting");

            NetworkControl.PauseAccept();

            mLog.Debug("Shutdown: Accept loops paused");

            if (Datalayer.IsFsDatalayer)
            {
                Datalayer.Fs().CleanCachesNotUsedSince(
                        TimeSpan.FromSeconds(30));
            }

            List<PlasticMethodCall> runningCalls =
                CallLog.GetRunningMethodCalls();

            // The timeout counts from the start of this method, so the time spent pausing and
            // cleaning caches is included.
            int maximumTimeout = GetTimeoutInMiliseconds(timeoutInMs);

            while (runningCalls.Count > 0)
            {
                mLog.DebugFormat(
                    "Shutdown: {0} pending calls", runningCalls.Count);

                int elapsedTime = Environment.TickCount - startTime;

                // Past the timeout the wait is abandoned, and the remaining calls are cut off when
                // their connections are closed below.
                if (elapsedTime > maximumTimeout)
                {
                    mLog.DebugFormat(
                        "Waiting for pending calls for too long. Waiting: {0}ms. Max wait: {1}ms",
                        elapsedTime, maximumTimeout);

                    channel.WriteLine(new ProcessChannel.Line(
                        "shutdown-status", string.Format(
                            "Waiting for finish {0} remaining running calls for {1}ms, too much. Closing connections.",
                            runningCalls.Count, elapsedTime)));

                    break;
                }

                channel.WriteLine(new ProcessChannel.Line(
                    "shutdown-status", string.Format(
                        "Waiting for finishing {0} remaining running calls",
                        runningCalls.Count)));

                Thread.Sleep(SLEEP_TIME_MS);
                runningCalls = CallLog.GetRunningMethodCalls();
            }

            mLog.Debug("Shutdown: closing connections from client");
            ConnectionFromClientList.CloseAll();

            mLog.Debug("Shutdown: no more pending calls, stopping the system");
        }

        /// <summary>
        /// Parses the text as milliseconds; empty or non-numeric text gives 120000, two minutes.
        /// For example '5000' lets the wait run about five seconds plus at most one more sleep.
        /// </summary>
        static int GetTimeoutInMiliseconds(string timeoutInMs)
        {
            int timeout;
            if (!string.IsNullOrEmpty(timeoutInMs) && int.TryParse(timeoutInMs, out timeout))
                return timeout;

            return MINUTES_2_MILLISECONDS;
        }

        const int SLEEP_TIME_MS = 500;
        const int MINUTES_2_MILLISECONDS = 2 * 60 * 1000;

        static readonly ILog mLog = LogManager.GetLogger("ServerShutdown");
    }
}
