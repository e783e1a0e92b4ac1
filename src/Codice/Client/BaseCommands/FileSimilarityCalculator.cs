/*
 * Scores how far apart a deleted file and an added file are as changes per unit, returning
 * positive infinity when they are too different to match. Binary files are compared by size alone.
 * Text files must first pass a looser size check and then a content diff through FileDiff, with
 * sizes and comparables supplied by the provider interfaces.
 */
using System;

using Codice.CM.Client.Differences;
using System.Text;

namespace Codice.Client.BaseCommands
{
    internal static class FileSimilarityCalculator
    {
        internal interface IEncodingProvider
        {
            Encoding GetEncoding(string path);
        }

        internal interface ITxtContentInfoProvider<T>
        {
            long GetSize(T candidate);

            IDiffComparable GetDiffComparable(T candidate);
        }

        /// <summary>
        /// Measures the size change relative to the deleted size: deleted 100 and added 130 give
        /// 0.3. A result above the limit, or any growth from an empty file, becomes infinity, while
        /// two empty files give 0.
        /// </summary>
        internal static double GetBinChangesPerUnit(
            long deletedSize, long addedSize, double maxAllowedChangesPerUnit)
        {
            if (deletedSize == 0)
            {
                if (addedSize != 0)
                    return Double.PositiveInfinity;

                return 0;
            }

            double result = (double)Math.Abs(addedSize - deletedSize) / deletedSize;

            if (result > maxAllowedChangesPerUnit)
                return Double.PositiveInfinity;

            return result;
        }

        internal static double GetTxtChangesPerUnit<T, U>(
            T deletedInfo,
            U addedInfo,
            double maxAllowedChangesPerUnit,
            ITxtContentInfoProvider<T> deletedInfoProvider,
            ITxtContentInfoProvider<U> addedInfoProvider)
        {
            if (!HasValidSizeForTxtChanges(
                    deletedInfoProvider.GetSize(deletedInfo),
                    addedInfoProvider.GetSize(addedInfo),
                    maxAllowedChangesPerUnit))
            {
                return Double.PositiveInfinity;
            }

            double result = FileDiff.GetChangesPerUnit(
                                        deletedInfoProvider.GetDiffComparable(deletedInfo),
                                        addedInfoProvider.GetDiffComparable(addedInfo),
                                        maxAllowedChangesPerUnit);

            // A negative result from FileDiff is treated as no match.
            if (result < 0)
                return Double.PositiveInfinity;

            return result;
        }

        static bool HasValidSizeForTxtChanges(
            long deletedSize, long addedSize, double maxAllowedChangesPerUnit)
        {
            // take into account that for small files is more likely to reach the threshold by different hash
            // imagine you have a small new file and a deleted one. You changed two lines (3 different lines),
            // 6 changes. The file has 8 lines. The threshold set would be 5%... piece of cake.
            double deletedSizePerUnit = deletedSize < 300
                ? 3 * maxAllowedChangesPerUnit : 2 * maxAllowedChangesPerUnit;

            // The size threshold is three times the limit below 300 and twice the limit otherwise.
            // Example: with limit 0.2, deleted 200 and added 250, the ratio 0.25 passes the 0.6
            // threshold.
            double lengthchangesPerUnit = GetBinChangesPerUnit(
                deletedSize, addedSize, deletedSizePerUnit);

            return lengthchangesPerUnit <= deletedSizePerUnit;
        }
    }
}
