/*
 * Combines several days of bucketed write counts into one score per bucket. Keys are taken from
 * the first day, so every day must have the same keys, as maps built with one bucket size do.
 * Example: day totals 30 and 10 give weights 0.75 and 0.25, so a bucket with counts 6 and 2 scores
 * 6*0.75 + 2*0.25 = 5.
 */
using System.Collections.Generic;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    /// <summary>
    /// Given the last N days writing activity this method calculates the weighted activity
    /// in each time frame, where each day is weighted by its share of the total activity
    /// </summary>
    public static class BuildWeightedTimeFrames
    {
        public static Dictionary<int, double> Build(List<Dictionary<int, uint>> dailyActivies)
        {
            // No days yields an empty map, which the sort then turns into an empty frame list.
            if (dailyActivies.Count == 0)
                return new Dictionary<int, double>();

            double[] dailyWeights = CalculateDailyWeights(dailyActivies);

            Dictionary<int, double> result = new Dictionary<int, double>(dailyActivies[0].Keys.Count);

            foreach (int timeFrame in dailyActivies[0].Keys)
            {
                double weightedValue = 0;

                for (int i = 0; i < dailyActivies.Count; i++)
                {
                    weightedValue += dailyWeights[i] == 0 ? 0 : dailyActivies[i][timeFrame] * dailyWeights[i];
                }

                result[timeFrame] = (double)weightedValue;
            }

            return result;
        }

        static double[] CalculateDailyWeights(List<Dictionary<int, uint>> dailyActivies)
        {
            double total = 0;
            long[] dailyTotals = new long[dailyActivies.Count];
            for (int i = 0; i < dailyActivies.Count; i++)
            {
                long dailyTotal = CalculateDailyActivity(dailyActivies[i]);
                dailyTotals[i] = dailyTotal;
                total += dailyTotal;
            }

            double[] result = new double[dailyActivies.Count];
            for (int i = 0; i < dailyActivies.Count; i++)
            {
                // A zero total would make 0/0 give NaN; every weight is set to 0 instead, so all
                // buckets score 0.
                result[i] = total == 0 ? 0 : dailyTotals[i] / total;
            }
            return result;
        }

        static long CalculateDailyActivity(Dictionary<int, uint> dailyActivity)
        {
            long result = 0;
            foreach(uint value in dailyActivity.Values)
                result += value;

            return result;
        }
    }
}
