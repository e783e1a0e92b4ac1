using System;
using System.Collections.Generic;

using Codice.CM.Server;
using DatalayerFs.Serializers;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    /// <summary>
    /// Splits a UTC day into fixed buckets keyed by their start minute and sums the write counts
    /// that fall in each one.
    /// </summary>
    public static class BuildDailyActivityDistribution
    {
        public static Dictionary<int, uint> Build(
            List<RepositoryWritingActivityRow> rows,
            int timeFrameBucketSizeMinutes)
        {
            Dictionary<int, uint> result = new Dictionary<int, uint>(rows.Count);

            // A bucket size that does not divide 1440 leaves a tail (e.g. 1440/100 = 14 full
            // buckets, keys 0..1300), so the count is rounded up to also seed the tail bucket
            // at key 1400 that writes after minute 1400 map to.
            int bucketCount = ((int)TimeSpan.FromDays(1).TotalMinutes + timeFrameBucketSizeMinutes - 1) / timeFrameBucketSizeMinutes;
            for (int i = 0; i < bucketCount; i++)
            {
                // Every bucket is pre-seeded with zero so all days share the same key set, which
                // BuildWeightedTimeFrames relies on when it indexes each day by the first day's
                // keys.
                result[i * timeFrameBucketSizeMinutes] = 0;
            }

            foreach (RepositoryWritingActivityRow row in rows)
            {
                // Timestamp is taken as ticks in UTC; the bucket is the minute of that UTC day.
                DateTime date = new DateTime(row.Timestamp, DateTimeKind.Utc);
                int bucket = GetBucket(date, timeFrameBucketSizeMinutes);

                result[bucket] += row.Count;
            }

            return result;
        }

        static int GetBucket(DateTime dateTime, int timeFrameMinutes)
        {
            // Example: 13:47 UTC is minute 827; with 15-minute buckets, 827/15 = 55, and the key
            // is 55*15 = 825.
            int minutesFromDayStart = (int)(dateTime - dateTime.Date).TotalMinutes;
            int bucketId = minutesFromDayStart / timeFrameMinutes;

            return bucketId * timeFrameMinutes;
        }
    }
}
