/*
 * Orders time-frame keys from least to most weighted activity. Ties are broken by a penalization
 * per frame: the weights of the frames that follow it in list order, wrapping around, scaled so
 * the nearest following frame counts most. A tie therefore goes to the frame followed by quieter
 * frames.
 */
using System.Linq;
using System.Collections.Generic;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    public static class SortWeightedTimeFrames
    {
        public static List<int> GetSortedTimeFrames(
            Dictionary<int, double> weightedTimeFrames)
        {
            List<WeightedTimeFrameWithPenalization> rows = weightedTimeFrames.Keys
                .Select(k => new WeightedTimeFrameWithPenalization()
                {
                    TimeFrame = k,
                    Weight = weightedTimeFrames[k],
                    Penalization = 0
                })
                .ToList();

            CalculatePenalizations(rows);

            rows.Sort(new WeightedTimeFrameComparer());

            return rows.Select(t => t.TimeFrame).ToList();
        }

        /// <summary>
        /// Modifies the rows (input parameter) in such a way that the result of the
        /// comparison will include the penalizations
        /// </summary>
        static void CalculatePenalizations(List<WeightedTimeFrameWithPenalization> rows)
        {
            int[] penalties = new int[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                // Penalties run from n-1 down to 0; with 4 rows they are 3, 2, 1, 0.
                penalties[i] = rows.Count - i - 1;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                double totalPenalization = 0;
                for (int j = 0; j < rows.Count; j++)
                {
                    // For row i, j=0 reads the next row and j=n-1 reads row i itself with penalty
                    // 0; with weights [a, b, c], row 0 gets 2b + 1c + 0a.
                    int traversedIndex = (i + j + 1) % rows.Count;

                    totalPenalization += penalties[j] * rows[traversedIndex].Weight;
                }

                rows[i].Penalization = totalPenalization;
            }
        }

        class WeightedTimeFrameComparer : IComparer<WeightedTimeFrameWithPenalization>
        {
            int IComparer<WeightedTimeFrameWithPenalization>.Compare(
                WeightedTimeFrameWithPenalization x,
                WeightedTimeFrameWithPenalization y)
            {
                // List.Sort is not stable, so rows equal in both weight and penalization can end
                // up in any order.
                if (x.Weight < y.Weight)
                    return -1;

                if (x.Weight > y.Weight)
                    return +1;

                if (x.Weight == y.Weight)
                {
                    if (x.Penalization < y.Penalization)
                        return -1;

                    if (x.Penalization > y.Penalization)
                        return 1;
                }

                return 0;
            }
        }

        class WeightedTimeFrameWithPenalization
        {
            public int TimeFrame;
            public double Weight;
            public double Penalization;
        }
    }
}
