/*
 * Converts an optional DateTimeOffset to its UTC DateTime, and null stays null.
 */
using System;

namespace WebAdmin.WebApi.Controllers
{
    static class UtcDate
    {
        internal static DateTime? GetFromOffset(DateTimeOffset? dateTimeOffset)
        {
            if (!dateTimeOffset.HasValue)
                return null;

            return dateTimeOffset.Value.UtcDateTime;
        }
    }
}
