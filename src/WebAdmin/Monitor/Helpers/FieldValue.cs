/*
 * Formats a value for display. Doubles are rounded to two decimals, DateTimes use a fixed English
 * date-time format, and anything else uses its own ToString.
 */
using System;
using System.Globalization;

using CustomFormat = WebAdmin.Monitor.Helpers.FieldValue;

namespace WebAdmin.Monitor.Helpers
{
    public static class FieldValue
    {
        public static string ToString(object value)
        {
            if (value is double)
                return (Math.Round((double)value * 100) / 100).ToString();

            if (value is DateTime)
                return ((DateTime)value).ToString(
                    "dd-MMM-yyyy HH:mm:ss", new CultureInfo("en-US"));

            return value.ToString();
        }
    }
}
