/*
 * Decides whether a license may be used and builds a LicenseStatus explaining the outcome. The
 * checks run in order: missing license, then remote disabling (only under auto-renewal), then a
 * check by license type. Unlimited licenses are compared with the server's major version.
 * Date-limited licenses are compared with their expiration date. Every other type counts days from
 * the recorded install date. Both date checks allow a 15-day grace period after the end date.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;

namespace SecurityManager.License
{
    internal static class LicenseStatusChecker
    {
        internal static LicenseStatus CheckLicenseUsage(LicenseData lic)
        {
            if (lic == null)
                return GetMissingLicenseStatus();

            if (LicenseHelper.IsAutoRenewalEnabled() &&
                LicenseHelper.IsRemotelyDisabledLicense(lic))
                return BuildRemotelyDisabledStatus();

            // Any type other than unlimited or limited-by-date falls through to the days check.
            if (lic.LicenseType == EnumLicenseType.eltUnlimited)
                return CheckUnlimited(lic);

            if (lic.LicenseType == EnumLicenseType.eltLimitedDate)
                return CheckLimitedByDate(lic);

            return CheckLimitedByDays(lic);
        }

        static LicenseStatus GetMissingLicenseStatus()
        {
            LicenseStatus status = new LicenseStatus();
            status.Valid = false;

            if (LicenseHelper.IsAutoRenewalEnabled())
                status.LogError = "Can't download a valid license from the Plastic SCM website.";
            else
                status.LogError = "Can't locate license file plasticd.lic.";

            status.Exception = new CmException("LICENSE_NOT_FOUND");
            return status;
        }

        static LicenseStatus CheckUnlimited(LicenseData lic)
        {
            // For example, a license supporting major version 6 passes on a 6.x server but fails
            // on a 7.x server.
            if (lic.MajorVersionSupported >= GetServerMajorVersion())
                return BuildValidLicenseStatus();

            return BuildVersionInvalidStatus(lic);
        }

        static int GetServerMajorVersion()
        {
            // The version comes from the assembly that contains this class.
            return typeof(LicenseStatusChecker).Assembly.GetName().Version.Major;
        }

        static LicenseStatus CheckLimitedByDate(LicenseData lic)
        {
            if (!IsLicenseExpired(lic.ExpirationDate))
                return BuildValidLicenseStatus();

            return BuildDateExpiredStatus(lic.ExpirationDate);
        }

        static LicenseStatus CheckLimitedByDays(LicenseData lic)
        {
            DateTime installDate;
            bool limitedDaysExpired;

            // If usage cannot be read, the license is invalid rather than being treated as freshly
            // installed.
            if (!UsageInformationChecker.TryGetUsage(out installDate, out limitedDaysExpired))
                return BuildUsageCannotBeLoadedStatus();

            // Once flagged as expired in the database, the license stays invalid whatever the
            // dates say.
            if (limitedDaysExpired)
                return BuildLicenseDaysExpired();

            // For example, an install on the 1st with 30 days ends on the 31st, and the grace
            // period keeps it valid for 15 days more.
            DateTime endDate = installDate.AddDays(lic.NumberOfDays);

            if (!IsLicenseExpired(endDate))
                return BuildValidLicenseStatus();

            LicenseStatus result = BuildDateExpiredStatus(endDate);
            // Asks the caller to store the expiry, so that later checks fail on the flag above.
            result.SetLimitedByDaysExpired = true;
            return result;
        }

        static LicenseStatus BuildUsageCannotBeLoadedStatus()
        {
            LicenseStatus status = new LicenseStatus();
            status.Valid = false;

            status.Exception = new Exception(
                "The license info is corrupted. Please contact support@scm-vendor.example for further info.");

            status.LogError = "The usage cannot be loaded.";

            return status;
        }

        static LicenseStatus BuildRemotelyDisabledStatus()
        {
            LicenseStatus status = new LicenseStatus();
            status.Valid = false;
            status.LogError = "The license has been deactivated remotely";
            status.Exception = new CmException("LICENSE_REMOTELY_DISABLED");

            return status;
        }

        static LicenseStatus BuildVersionInvalidStatus(LicenseData lic)
        {
            short majorVersionSupported = lic.MajorVersionSupported;

            // Zero is reported to the user as 5.x.
            if (majorVersionSupported == 0)
                majorVersionSupported = 5; //previous versions up to 5.x

            LicenseStatus status = new LicenseStatus();
            status.Valid = false;
            status.LogError = "Your license is not valid for the current server major version";
            status.Exception = new CmException(
                "LICENSE_VERSION_INVALID",
                string.Format("{0}.x", majorVersionSupported),
                string.Format("{0}.x", GetServerMajorVersion()));

            return status;
        }

        static LicenseStatus BuildDateExpiredStatus(DateTime endDate)
        {
            LicenseStatus status = new LicenseStatus();
            status.Valid = false;
            status.Exception = new CmException(
                "LICENSE_DATE_EXPIRED", endDate.ToShortDateString());
            status.LogError = string.Format(
                "License has expired. Expiration date {0}", endDate.ToShortDateString());
            return status;
        }

        static LicenseStatus BuildLicenseDaysExpired()
        {
            LicenseStatus status = new LicenseStatus();
            status.Valid = false;
            status.Exception = new CmException("LICENSE_DAYS_EXPIRED");
            status.LogError = "Limited by days evaluation licenses are not available anymore";
            status.SetLimitedByDaysExpired = true;
            return status;
        }

        static LicenseStatus BuildValidLicenseStatus()
        {
            LicenseStatus status = new LicenseStatus();
            status.Valid = true;
            return status;
        }

        static bool IsLicenseExpired(DateTime expirationDate)
        {
            // Expiry is strict and uses local time. For an expiration date of 1 March 00:00, the
            // license becomes invalid only after 16 March 00:00.
            return DateTime.Now > expirationDate.AddDays(LICENSE_GRACE_PERIOD_DAYS);
        }

        const int LICENSE_GRACE_PERIOD_DAYS = 15;
    }
}
