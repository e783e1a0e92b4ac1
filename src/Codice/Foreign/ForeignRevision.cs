/*
 * Converts revision strings to integers and decides when a revision string means no revision.
 */
using System;

namespace Codice.Foreign
{
    public static class ForeignRevision
    {
        /// <summary>
        /// Forty zero digits; IsNullOrEmpty treats this value the same as null or an empty string.
        /// </summary>
        public static string NO_REVISION = "0000000000000000000000000000000000000000";

        public static int GetIntValue(string rev)
        {
            int intValue;
            // TryParse rejects null, non-numeric text and values outside the Int32 range, and all
            // of these lead to the exception below; "42" gives 42.
            if(Int32.TryParse(rev, out intValue))
            {
                return intValue;
            }

            throw new Exception(string.Format(
                "The foreign revision '{0}' cannot converted to an int value", rev));
        }

        public static bool IsNullOrEmpty(string rev)
        {
            return string.IsNullOrEmpty(rev) || rev == NO_REVISION;
        }
    }
}
