/*
 * Result of a license check: whether it is valid, the exception and log text for a failure, and
 * whether usage records must be flagged as days-expired.
 */
using System;

namespace SecurityManager.License
{
    internal class LicenseStatus
    {
        internal bool Valid;
        internal bool SetLimitedByDaysExpired;
        internal Exception Exception;
        internal string LogError;
    }
}
