/*
 * Hosted service that ties the server runner to the .NET host lifetime. On start it writes the
 * process id to the pid file and initializes the runner with a callback that asks the host to
 * stop. On stop it cleans up the runner and deletes the pid file. Pid file errors are logged and
 * never stop start-up or shutdown.
 */
using Microsoft.Extensions.Hosting;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server;
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;

namespace Codice.CM.Daemon.Worker
{
    public class SystemRunnerWorker : IHostedService
    {
        public SystemRunnerWorker(IHostApplicationLifetime applicationLifetime,
            ISystemRunner runner, bool shouldListenAfterStart,
            string pidFile, ProcessChannel watchdogChannel)
        {
            mApplicationLifetime = applicationLifetime;
            mRunner = runner;
            mbShouldListenAfterStart = shouldListenAfterStart;
            mPidFile = pidFile;
            mWatchdogChannel = watchdogChannel;
        }

        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            WritePidFile(mPidFile, Process.GetCurrentProcess().Id);

            // The runner gets the negation of the listen flag and a stop callback; calling that
            // callback makes the host call StopAsync on its hosted services.
            mRunner.Init(!mbShouldListenAfterStart,
                () => mApplicationLifetime.StopApplication(),
                mWatchdogChannel);

            return Task.CompletedTask;
        }

        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            mRunner.CleanUp();
            SafeDeleteFile(mPidFile);
            return Task.CompletedTask;
        }

        static void WritePidFile(string fileName, int pid)
        {
            // A null or empty path turns the pid file off; SafeDeleteFile skips the same case, so
            // writing and deleting stay matched.
            if (string.IsNullOrEmpty(fileName))
                return;

            try
            {
                string parentDir = Path.GetDirectoryName(fileName);
                // The parent directory is created first because StreamWriter cannot create missing
                // folders.
                if (!Directory.Exists(parentDir))
                    Directory.CreateDirectory(parentDir);

                // Opening without append replaces any pid left by an earlier run.
                using (StreamWriter stream = new StreamWriter(fileName, false))
                {
                    stream.Write(pid);
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to write PID file '{0}': {1}",
                    fileName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static void SafeDeleteFile(string file)
        {
            if (string.IsNullOrEmpty(file))
                return;

            if (!System.IO.File.Exists(file))
                return;

            try
            {
                System.IO.File.Delete(file);
            }
            catch (Exception ex)
            {
                // Deletion errors are logged at error level and then dropped, so StopAsync still
                // completes.
                mLog.ErrorFormat("Unable to remov file '{0}': {1}",
                    file, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        readonly IHostApplicationLifetime mApplicationLifetime;
        readonly ISystemRunner mRunner;
        readonly bool mbShouldListenAfterStart;
        readonly string mPidFile;
        readonly ProcessChannel mWatchdogChannel;

        static readonly ILog mLog = LogManager.GetLogger("GcCleanerWorker");
    }
}
