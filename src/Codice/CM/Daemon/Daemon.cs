/*
 * Runs the server as a Unix daemon: it writes the process id to a lock file, initializes the
 * runner, then blocks the calling thread on a shared monitor. When the default load context starts
 * unloading at process exit, the handler cleans up the runner, removes the lock file and pulses
 * the monitor, which lets LaunchUnixDaemon return. Lock file errors are only logged, so they never
 * stop startup or shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Loader;
using System.Threading;

using Codice.CM.Server;
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;

namespace Codice.CM.Daemon
{
    public class Daemon
    {
        public static void LaunchUnixDaemon(
            ISystemRunner runner,
            string lockFile,
            bool bListenAfterStart,
            ProcessChannel watchdogChannel)
        {
            WriteLockFile(lockFile);

            // The stop callback is empty, so only the Unloading handler below can end the wait.
            runner.Init(!bListenAfterStart, () => { }, watchdogChannel);

            AssemblyLoadContext.Default.Unloading += obj =>
                {
                    runner.CleanUp();
                    DeleteLockFile(lockFile);
                    mLog.Debug("daemon: shutdown completed");

                    lock (mLock)
                    {
                        Monitor.Pulse(mLock);
                    }
                };

            lock (mLock)
            {
                // Wait releases mLock while blocked and takes it back after the handler's Pulse.
                Monitor.Wait(mLock);
            }
        }

        static void DeleteLockFile(string fileName)
        {
            if (!File.Exists(fileName))
                return;

            try
            {
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to remove lock file '{0}': {1}",
                    fileName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static void WriteLockFile(string fileName)
        {
            try
            {
                // Without append, the file holds only the current process id.
                using (StreamWriter stream = new StreamWriter(fileName, false))
                {
                    stream.Write(Process.GetCurrentProcess().Id);
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to write lock file '{0}': {1}",
                    fileName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static object mLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}
