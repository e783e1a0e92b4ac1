/*
 * Runs a background thread that checks every ten seconds whether all worker pool threads have been
 * busy for more than ten seconds. When they have, it writes a 'warning' line to the process
 * channel. Stop only raises a flag that is read under the same lock, so the thread sees it after
 * its current sleep, up to ten seconds later.
 */
using System.Threading;

using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server.WatchDog
{
    class AlertWatchDogAboutProblems
    {
        internal void Start(ProcessChannel channel)
        {
            // Without a channel there is nowhere to report, so no thread is started.
            if (channel == null)
                return;

            Thread thread = new Thread(() => { Run(channel); });
            thread.IsBackground = true;
            thread.Start();
        }

        internal void Stop()
        {
            lock (this)
            {
                mbStopped = true;
            }
        }

        void Run(ProcessChannel channel)
        {
            mLog.InfoFormat("Watchdog: thread to alert about problems started");

            while(!Stopped())
            {
                Thread.Sleep(CHECK_INTERVAL);

                int threshold = 10;

                if (WorkerThreadPool.Get().AllThreadsBusyMoreThanTheseSeconds(threshold))
                    channel.WriteLine(
                        new ProcessChannel.Line(WARNING_LINE,
                            string.Format(ALL_THREADS_BUSY_MESSAGE, threshold)));
            }

            mLog.InfoFormat("Watchdog: thread to alert about problems finished");
        }

        bool Stopped()
        {
            lock (this)
            {
                return mbStopped;
            }
        }

        bool mbStopped = false;

        const int CHECK_INTERVAL = 10000;
        const string WARNING_LINE = "warning";
        const string ALL_THREADS_BUSY_MESSAGE =
            "All threads were busy more than {0} seconds!";

        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}
