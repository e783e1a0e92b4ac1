/*
 * Launches, stops and restarts plug processes and keeps the files that belong to each. Start
 * writes the configuration to a temporary file named by a new GUID and passes that path as
 * --config. It records the process id in the pid file and returns an Info that the caller keeps
 * for Stop and Restart. Stop kills a live process and removes both files. Restart relaunches with
 * the previous start info and gives up after too many restarts in quick succession.
 */
using System;
using System.IO;
using System.Diagnostics;

using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    public static class PlugProcess
    {
        /// <summary>
        /// On any failure the pid and temporary files are removed, and the error is written to the
        /// plug's log and rethrown, so no Info is returned for a half-started process.
        /// </summary>
        internal static Info Start(
            string devopsPath,
            string name,
            string commandFilename,
            string commandArguments,
            string configuration)
        {
            Info result = new Info();
            result.Name = name;

            result.TmpConfigurationFile = Path.Combine(
                TempPath.GetTempPath(), Guid.NewGuid().ToString());

            result.NumRecentRestarts = 0;

            try
            {
                File.WriteAllText(result.TmpConfigurationFile, configuration);

                ProcessStartInfo processInfo = BuildProccessStartInfo(
                    commandFilename, commandArguments, result.TmpConfigurationFile);

                result.Process = Process.Start(processInfo);

                File.WriteAllText(
                    PidFile.GetPath(devopsPath, name), result.Process.Id.ToString());

                DevopsLogFile.LogMessage(devopsPath, name, "{0} is started", name);

                return result;
            }
            catch (Exception ex)
            {
                TryDeletePidFile(devopsPath, name);
                TryDeleteConfigurationFile(name, result.TmpConfigurationFile);

                DevopsLogFile.LogMessage(devopsPath, name, "{0} cannot be started. Error. {1}", name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The files are removed whether or not the process was alive. The finally block releases
        /// the handle even when Kill throws. A null Process, as Restart leaves after giving up,
        /// skips both the kill and the release.
        /// </summary>
        internal static void Stop(string devopsPath, Info info)
        {
            try
            {
                if (info.Process != null &&
                    !info.Process.HasExited)
                {
                    info.Process.Kill();

                    DevopsLogFile.LogMessage(devopsPath, info.Name, "{0} is stopped", info.Name);
                }

                TryDeletePidFile(devopsPath, info.Name);
                TryDeleteConfigurationFile(info.Name, info.TmpConfigurationFile);
            }
            catch(Exception ex)
            {
                DevopsLogFile.LogMessage(devopsPath, info.Name, "{0} cannot be stopped. Error. {1}", info.Name, ex.Message);
                throw;
            }
            finally
            {
                if (info.Process != null)
                {
                    info.Process.Close();
                    info.Process.Dispose();
                }
            }
        }

        /// <summary>
        /// Reuses the old StartInfo, so the same temporary configuration file is passed again; only
        /// Stop deletes that file, so it is still on disk. The counter resets when the previous
        /// start was more than 30 seconds ago and refuses once it exceeds 10. A bot that crashes
        /// within seconds each time is restarted 11 times, then false is returned with Process left
        /// null. Exceptions also return false after logging.
        /// </summary>
        internal static bool Restart(Info info, string devopsPath)
        {
            try
            {
                ProcessStartInfo previousStart = info.Process.StartInfo;

                DateTime previousStartTime = info.Process.StartTime;
                info.Process.Close();
                info.Process.Dispose();
                info.Process = null;

                DateTime now = DateTime.Now;
                TimeSpan timeFromPreviousStart = now.Subtract(previousStartTime);

                if (timeFromPreviousStart.TotalSeconds > 30)
                    info.NumRecentRestarts = 0;

                if (info.NumRecentRestarts > 10)
                {
                    mLog.DebugFormat(
                        "'{0}' is restarted too many times. It will not be restarted anymore.", info.Name);
                    return false;
                }

                info.Process = Process.Start(previousStart);
                info.NumRecentRestarts++;

                File.WriteAllText(
                    PidFile.GetPath(devopsPath, info.Name), info.Process.Id.ToString());

                DevopsLogFile.LogMessage(devopsPath, info.Name, "{0} is restarted", info.Name);
                return true;
            }
            catch (Exception ex)
            {
                DevopsLogFile.LogMessage(
                    devopsPath, info.Name, "{0} cannot be restarted. Error. {1}", info.Name, ex.Message);
                mLog.DebugFormat("'{0}' cannot be restarted. Error: {1}", info.Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// No shell, no window and no redirected streams; the working directory is the executable's
        /// folder. The config file goes last: arguments -v become -v --config "&lt;temp path&gt;",
        /// and empty arguments become just the --config part.
        /// </summary>
        static ProcessStartInfo BuildProccessStartInfo(
            string commandFilename, string commandArguments, string tmpConfigurationFile)
        {
            ProcessStartInfo result = new ProcessStartInfo();
            result.UseShellExecute = false;
            result.CreateNoWindow = true;
            result.RedirectStandardError = false;
            result.RedirectStandardInput = false;
            result.RedirectStandardOutput = false;

            result.FileName = commandFilename;
            result.WorkingDirectory = Path.GetDirectoryName(result.FileName);

            result.Arguments = commandArguments;

            if (result.Arguments != string.Empty)
                result.Arguments += " ";

            result.Arguments += "--config \"" + tmpConfigurationFile + "\"";
            return result;
        }

        /// <summary>
        /// Failures are only logged at info level, so cleanup inside Start's catch cannot replace
        /// the error being rethrown.
        /// </summary>
        static void TryDeletePidFile(string devopsPath, string name)
        {
            string pidFilePath = PidFile.GetPath(devopsPath, name);
            try
            {
                if (!File.Exists(pidFilePath))
                    return;

                File.Delete(pidFilePath);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "The pid file '{0}' for plug '{1}' cannot be deleted. Error: {2}",
                    pidFilePath, name, ex.Message);
            }
        }

        static void TryDeleteConfigurationFile(string name, string configurationFile)
        {
            try
            {
                if (!File.Exists(configurationFile))
                    return;

                File.Delete(configurationFile);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "The temporary config file '{0}' for plug '{1}' cannot be deleted. Error: {2}",
                    configurationFile, name, ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");

        /// <summary>
        /// Record shared by Start, Stop and Restart. NumRecentRestarts counts restarts that each
        /// followed the previous start within 30 seconds.
        /// </summary>
        internal class Info
        {
            internal string Name;
            internal Process Process;
            internal string TmpConfigurationFile;
            internal int NumRecentRestarts;
        }
    }
}
