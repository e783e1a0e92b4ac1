/*
 * Defines bit-flag option sets for check-in and try-check-in calls; members combine with bitwise
 * OR, so for example CheckChanged | SkipCheckMergeNeeded in TryCheckinOptions is 0b0101, which is
 * 5.
 */
using System;

namespace Codice.CM.Server.Checkin
{
    [Flags]
    internal enum CheckinOptions
    {
        None = 0,
        SkipCheckMergeNeeded = 0b0001
    }

    [Flags]
    public enum TryCheckinOptions
    {
        None = 0,
        CheckChanged = 0b0001,
        IsGluonTryCheckin = 0b0010,
        /// <summary>
        /// SkipCheckMergeNeeded is 4 here but 1 in CheckinOptions, so casting a value from one enum
        /// to the other does not keep this flag.
        /// </summary>
        SkipCheckMergeNeeded = 0b0100
    }
}
