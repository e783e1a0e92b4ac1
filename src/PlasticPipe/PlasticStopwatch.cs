/*
 * Wraps Stopwatch with its own running flag. StartNew returns a watch that is already timing, Stop
 * returns the elapsed milliseconds, and RestartIfNotRunning restarts only a stopped watch, so a
 * running measurement is left untouched.
 */
using System.Diagnostics;
namespace PlasticPipe
{
    class PlasticStopwatch
    {
        bool mIsRunning = true;
        Stopwatch mStopWatch;

        private PlasticStopwatch() {
        }

        internal static PlasticStopwatch StartNew()
        {
            PlasticStopwatch sw = new PlasticStopwatch();
            sw.mStopWatch = new Stopwatch();
            sw.mStopWatch.Start();
            sw.mIsRunning = true;
            return sw;
        }

        internal long Stop()
        {
            mIsRunning = false;
            mStopWatch.Stop();
            return mStopWatch.ElapsedMilliseconds;
        }

        internal void RestartIfNotRunning()
        {
            if (mIsRunning)
                return;

            Restart();
        }

        internal void Restart()
        {
            mIsRunning = true;
            // Reset zeroes the elapsed time, so a restart measures from now rather than adding to
            // the earlier interval.
            mStopWatch.Reset();
            mStopWatch.Start();
        }
    }
}
