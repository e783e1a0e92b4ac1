/*
 * Returns 1 when count fits the processors, else min(count/processorCount + count -
 * processorCount, processorCount); count 10 with 4 processors gives min(2 + 6, 4) = 4.
 */
using System;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class DegreeOfParallelism
    {
        public static int Get(int count, int processorCount)
        {
            if (count <= processorCount)
                return 1;

            int denominator = (count / processorCount) + (count - processorCount);
            return Math.Min(denominator, processorCount);
        }
    }
}
