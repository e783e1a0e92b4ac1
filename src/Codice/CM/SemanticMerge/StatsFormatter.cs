/*
 * Formats a count against a total as text such as "3/4 (75%)", rounding the percentage to two
 * decimals, with special forms for zero, full, tiny and near-full ratios.
 */
namespace Codice.CM.SemanticMerge
{
    static class StatsFormatter
    {
        internal static string GetCount(long count, long totalCount)
        {
            return string.Format(
                "{0}/{1} ({2})", count, totalCount,
                GetPercentage(count, totalCount));
        }

        internal static string GetPercentage(long count, long totalCount)
        {
            return string.Format(
                "{0}%", DoGetPercentage(count, totalCount));
        }

        static string DoGetPercentage(long count, long totalCount)
        {
            // A zero total returns "0" here, so the division below never divides by zero.
            if ((count == 0) || (totalCount == 0))
            {
                return "0";
            }

            if (count == totalCount)
            {
                return "100";
            }

            // Multiplying by 100d makes the division floating point; e.g. 1 of 3 gives 33.333...,
            // shown as 33.33.
            double percentage = (count * 100d) / totalCount;

            // Values below 0.001 would round to 0, so a fixed marker with a comma decimal
            // separator is returned instead.
            if (percentage != 0 && percentage < 0.001)
            {
                return "< 0,001";
            }

            double roundedPercentage = System.Math.Round(percentage, 2);
            // Counts just short of the total can round to 100, e.g. 99999 of 100000 gives 99.999,
            // so they are shown as approximate to keep them apart from an exact match.
            if (roundedPercentage == 100)
            {
                return "≈100";
            }

            // ToString uses the current culture's number format, so the decimal separator can
            // vary.
            return roundedPercentage.ToString();
        }
    }
}
