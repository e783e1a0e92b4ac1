/*
 * Tests whether a time lies in a range where a missing bound is open and a given bound is
 * inclusive: with only an end, any value up to and including the end passes.
 */
using System;

namespace WebAdmin.WebApi.Controllers.Queries
{
    static class DateRange
    {
        internal static bool Between(DateTime value, DateTime? start, DateTime? end)
        {
            if (start == null && end == null)
                return true;

            if (start == null)
                return value <= end.Value;

            if (end == null)
                return value >= start.Value;

            return start.Value <= value && value <= end.Value;
        }
    }
}
