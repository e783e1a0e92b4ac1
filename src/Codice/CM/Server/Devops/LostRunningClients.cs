/*
 * Kills the processes recorded in pid files under the run folder of a devops path and deletes
 * those files. Stop walks the folder, and StopLostRunningClient reads, validates and acts on one
 * file. Problems are only logged at debug level, and each file is deleted once handled, whether or
 * not a process was stopped.
 */
using System;
using System.Diagnostics;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    internal static class LostRunningClients
    {
        internal static void Stop(string devopsPaths)
        {
            string pidFolder = Path.Combine(
                devopsPaths,
                "run");

            if (!Directory.Exists(pidFolder))
                return;

            string[] pidFiles = Directory.GetFiles(pidFolder);
            foreach (string pidFile in pidFiles)
            {
                // Deletion follows the stop attempt, so a file is not removed before its pid was
                // tried. Empty, invalid or stale files are deleted too.
                StopLostRunningClient(devopsPaths, pidFile);
                File.Delete(pidFile);
            }
        }

        static void StopLostRunningClient(string devopsPaths, string pidFile)
        {
            string pidString = File.ReadAllText(pidFile);
            if (String.IsNullOrEmpty(pidString))
            {
                mLog.DebugFormat(
                    "There is no pid in file '{0}', so it's not valid file contents.",
                    pidFile);
                return;
            }

            int pid;
            // int.TryParse accepts surrounding whitespace, so a file holding "4321" followed by a
            // newline still yields pid 4321.
            if (!int.TryParse(pidString, out pid))
            {
                mLog.DebugFormat(
                    "Pid '{0}' in '{1}' is not valid.",
                    pidString,
                    pidFile);
                return;
            }

            Process process = null;
            try
            {
                process = GetProcessById(pid);
                if (process == null)
                {
                    mLog.DebugFormat(
                        "There is no process with pid '{0}'.",
                        pid);
                    return;
                }

                // A process that has already exited is not killed, but it is still logged as
                // stopped.
                if (!process.HasExited)
                    process.Kill();

                mLog.DebugFormat(
                    "Stopped plug with pid {0} ({1}).",
                    pid,
                    pidFile);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Plug with pid {0} ({1}) cannot be stopped. Error: {2}",
                    pid,
                    pidFile,
                    ex.Message);
            }
            finally
            {
                // Close and Dispose release the handle obtained from GetProcessById, and this also
                // happens when Kill throws.
                if (process != null)
                {
                    process.Close();
                    process.Dispose();
                }
            }
        }

        static Process GetProcessById(int pid)
        {
            try
            {
                return Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                // Exception is thrown if no process with that pid is running
                return null;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
