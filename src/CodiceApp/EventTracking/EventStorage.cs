/*
 * Builds the paths of the event files and opens them with retries. Each process uses its own file
 * in the events directory; if ApplicationPid.GetPid returns 1234 the name is events.1234.dat, and
 * the pattern events.*.dat matches such names for any value.
 */
using Codice.LogWrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CodiceApp.EventTracking
{
    public static class EventStorage
    {
        public static string GetEventsFilePath(string eventStoragePath)
        {
            return ApplicationConfig.GetConfigFileName(
                eventStoragePath,
                EVENTS_DIRECTORY,
                GetEventsFileName());
        }

        public static List<string> GetEventsFilePathList(string eventStoragePath)
        {
            return ApplicationConfig.GetConfigFileNameList(
                eventStoragePath,
                EVENTS_DIRECTORY,
                GetEventsFilePattern());
        }

        /// <summary>
        /// Tries up to maxRetries times, sleeping RETRY_WAIT ms between attempts and rethrowing the
        /// last failure; with 3 retries at most 40 ms is spent waiting. FileShare.Delete grants no
        /// read or write sharing, so while one stream is open another open of the file can fail and
        /// be retried here.
        /// </summary>
        public static FileStream GetFileStream(string filePath, FileAccess access, int maxRetries)
        {
            for (int i = 1; i <= maxRetries; i++)
            {
                try
                {
                    return new FileStream(
                        filePath, FileMode.OpenOrCreate, access, FileShare.Delete);
                }
                catch (Exception ex)
                {
                    if (i == maxRetries)
                        throw;

                    mLog.DebugFormat("The events storage for '{0}' cannot " +
                        "be acceded (retry:{1}). Error:{2}", filePath, i, ex.Message);

                    Thread.Sleep(RETRY_WAIT);
                }
            }

            return null;
        }

        static string GetEventsFileName()
        {
            return EVENTS_FILE_NAME + ApplicationPid.GetPid() + EVENTS_FILE_EXT;
        }

        static string GetEventsFilePattern()
        {
            return EVENTS_FILE_NAME + "*" + EVENTS_FILE_EXT;
        }

        const int RETRY_WAIT = 20;

        public const string EVENTS_DIRECTORY = "events";
        const string EVENTS_FILE_NAME = "events.";
        const string EVENTS_FILE_EXT = ".dat";

        static readonly ILog mLog = LogManager.GetLogger("EventStorage");
    }
}
