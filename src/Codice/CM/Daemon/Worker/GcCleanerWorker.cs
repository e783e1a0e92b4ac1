/*
 * On Linux, lets an operator force a full garbage collection by sending SIGUSR1 to the process. A
 * timer polls the signal flag every 200 ms from start-up; when the flag is set, it collects, logs
 * the heap size and clears the flag. StopAsync halts and disposes the timer. On other platforms no
 * signal or timer is created, so the worker does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Hosting;

using Mono.Unix;
using Mono.Unix.Native;

using Codice.LogWrapper;

using System.Runtime.InteropServices;

namespace Codice.CM.Daemon.Worker
{
    public class GcCleanerWorker : IHostedService
    {
        readonly UnixSignal mSigUsr1;
        Timer mTimer;

        public GcCleanerWorker()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                mSigUsr1 = new UnixSignal(Signum.SIGUSR1);
        }

        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                mTimer = new Timer(HandleSignal,
                    null, TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
                mLog.Info("GC cleaner started");
            }

            return Task.CompletedTask;
        }

        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            if (mTimer != null)
            {
                mLog.Info("Stopping the GC cleaner...");
                // Changing the due time to Infinite stops further callbacks before the timer is
                // disposed.
                mTimer.Change(Timeout.Infinite, 0);
                mTimer.Dispose();
                mTimer = null;
            }

            return Task.CompletedTask;
        }

        void HandleSignal(object state)
        {
            if (!mSigUsr1.IsSet)
                return;

            mLog.InfoFormat("daemon: forcing a garbage collection: {0} MB",
                GC.GetTotalMemory(true) / 1048576);

            mSigUsr1.Reset();
        }

        static readonly ILog mLog = LogManager.GetLogger("GcCleanerWorker");
    }
}
