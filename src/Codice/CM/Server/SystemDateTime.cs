using System;

using Codice.Utils;

namespace Codice.CM.Server
{
    public class SystemDateTime
    {
        public static DateTime GetDateTime(long utcTicks)
        {
            return GetDateTime(new DateTime(utcTicks));
        }

        public static DateTime GetDateTime()
        {
            DateTime result = DateTime.UtcNow;
            return GetDateTime(result);
        }

        /// <summary>
        /// Drops milliseconds and keeps Kind, so stored times have whole-second precision, and
        /// shifts the date back ten years in past mode.
        /// </summary>
        public static DateTime GetDateTime(DateTime dt)
        {
            if (PastMode.Activated())
                dt = dt.AddYears(YEARS_TO_THE_PAST);

            return new DateTime(dt.Year, dt.Month, dt.Day,
                dt.Hour, dt.Minute, dt.Second, 0, dt.Kind);
        }

        /// <summary>
        /// Unlike GetDateTime, this keeps full tick precision, while still applying the past-mode
        /// shift.
        /// </summary>
        public static long GetFullTimestamp()
        {
            DateTime result = DateTime.UtcNow;

            if (PastMode.Activated())
                result = result.AddYears(YEARS_TO_THE_PAST);

            return result.Ticks;
        }

        public static DateTime MinValue
        {
            get
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Recomputed on every read, a thousand years after the current server time.
        /// </summary>
        public static DateTime MaxValue
        {
            get
            {
                return GetDateTime().AddYears(1000);
            }
        }

        // Allows switching the server to the past, which is useful to migrate
        // historical repos from MSSCCs or other SCMs that don't have enough
        // transactions because their changesets weren't too frequent.
        // Plastic will switch its system date to the past to generate enough
        // transactions and then the date will seem perfectly sequential with 
        // an according BUKCUP right behind the last changeset.
        // This way there won't be problems with the shelves which are stored 
        // in multiple tables involved in the transactions.
        const int YEARS_TO_THE_PAST = -10;
    }
}
