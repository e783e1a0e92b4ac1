/*
 * Tests whether flags are set in a MergeOptions value; each named check delegates to IsOptionSet.
 */
namespace Codice.CM.Common
{
    public static class MergeOptionsChecker
    {
        public static bool IsInterval(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Interval);
        }

        public static bool IsManual(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Manual);
        }

        public static bool IsSubstractive(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Subtractive);
        }

        public static bool IsCherrypick(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Cherrypick);
        }

        public static bool IsForced(MergeOptions options)
        {
            return IsOptionSet(options, MergeOptions.Forced);
        }

        public static bool IsOptionSet(MergeOptions options, MergeOptions optionToCheck)
        {
            // Needs every bit of optionToCheck, not just one: for Cherrypick | Interval only
            // options holding both pass, and a zero flag always passes.
            return (options & optionToCheck) == optionToCheck;
        }
    }
}
