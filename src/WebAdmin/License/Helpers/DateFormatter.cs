/*
 * Formats a date as a two-digit day, an English three-letter month and a four-digit year, whatever
 * the server culture.
 */
using System;
using System.Globalization;

namespace WebAdmin.License.Helpers
{
    public static class DateFormatter
    {
        public static string FormatDate(DateTime date)
        {
            return date.ToString(
                "dd-MMM-yyyy", new CultureInfo("en-US"));
        }
    }
}
