/*
 * Writes and deletes a file in the system temp folder that holds this process's id. Failures in
 * either operation are only logged at info level and never reach the caller.
 */
using System;
using System.IO;

using Codice.LogWrapper;

using CodiceApp;

namespace CodiceApp
{
    public static class ApplicationPidWriter
    {
        public static void WritePidFile(string fileName)
        {
            string pidFile = GetPidFilePath(fileName);

            try
            {
                // WriteAllText replaces any pid left in the file by an earlier run.
                File.WriteAllText(pidFile, ApplicationPid.GetPid());
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("The pid file '{0}' cannot be written. Error:{1}{2}{3}",
                    pidFile, ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        public static void DeletePidFile(string fileName)
        {
            string pidFile = GetPidFilePath(fileName);

            try
            {
                // File.Delete does not throw when the file is absent, so a missing pid file passes
                // silently.
                File.Delete(pidFile);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("The pid file '{0}' cannot be deleted. Error:{1}{2}{3}",
                    pidFile, ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        static string GetPidFilePath(string fileName)
        {
            return Path.Combine(Path.GetTempPath(), fileName);
        }

        static readonly ILog mLog = LogManager.GetLogger("App");
    }
}
