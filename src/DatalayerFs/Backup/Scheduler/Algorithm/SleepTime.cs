/*
 * Milliseconds from utcNow to the following midnight; at 23:30 this is 1,800,000.
 */
using System;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class SleepTime
    {
        public static int MillisecondsUntilNextDay(DateTime utcNow)
        {
            DateTime nextTime = utcNow.AddDays(1).Date;
            TimeSpan elapsed = nextTime - utcNow;

            return (int)elapsed.TotalMilliseconds;
        }
    }
}
