using System;

using Codice.CM.Common;

namespace Codice.CM.ConfigureLoader
{
    /// <summary>
    /// License data reader
    /// </summary>
    public class LicenseDataReader
    {
        const string PreffixSeparator = "-";
        const string BuiltInLicensePreffix = "Plastic SCM trial license";
        const string ExtendedTrialLicensePreffix = "Plastic SCM extended trial license";

        /// <summary>
        /// Checks if the license is unlimited or not
        /// </summary>
        /// <param name="licenseData">License to be evaluated</param>
        /// <returns>A boolean that points out if the license is configured whether as unlimited or not</returns>
        public static bool IsUnlimitedLicense(LicenseData licenseData)
        {
            if (licenseData == null)
                return false;

            return licenseData.LicenseType == EnumLicenseType.eltUnlimited;
        }

        /// <summary>
        /// Checks if the license is extended trial license
        /// </summary>
        /// <param name="licenseData">License to be evaluated</param>
        public static bool IsExtendedTrialLicense(LicenseData licenseData)
        {
            if (licenseData == null)
                return false;

            return MatchesLicenseTypePreffix(licenseData.ClientName, ExtendedTrialLicensePreffix);
        }

        /// <summary>
        /// Checks if a license is the builtin license
        /// </summary>
        /// <param name="licenseData">License to be evaluated</param>
        /// <returns>A boolean that points out whether the license is the builtin license or not</returns>
        public static bool IsBuiltinLicense(LicenseData licenseData)
        {
            if (licenseData == null)
                return false;

            // Any limited-days license counts as built-in, whatever its name.
            if (licenseData.LicenseType == EnumLicenseType.eltLimitedDays)
                return true;

            return MatchesLicenseTypePreffix(licenseData.ClientName, BuiltInLicensePreffix);
        }

        /// <summary>
        /// Checks if the license has expired
        /// </summary>
        /// <param name="license">License to be evaluated</param>
        /// <param name="now">Date used as reference to know if the license has expired</param>
        /// <returns>A boolean that points out whether the license has expired or not</returns>
        public static bool IsExpiredLicense(LicenseData license, DateTime now)
        {
            if (license == null)
                return true;

            switch (license.LicenseType)
            {
                case EnumLicenseType.eltUnlimited:
                    return false;
                case EnumLicenseType.eltLimitedDays:
                    // A limited-days license always counts as not expired here; GetRemainingDays
                    // reports how many days are left.
                    return false; // Always allow to login one time to read the remaining days
                case EnumLicenseType.eltLimitedDate:
                    return IsLicenseExpired(license.ExpirationDate, now);
                default:
                    // Unknown types count as expired.
                    return true;
            }
        }

        /// <summary>
        /// Gets the number of remaining days before the license expires
        /// </summary>
        /// <param name="license">License to be evaluated</param>
        /// <param name="now">Date used as reference to know the days before license expiration</param>
        /// <returns>The remaining number of days</returns>
        public static int GetRemainingDays(LicenseData license, DateTime now)
        {
            if (license == null)
                return 0;

            switch (license.LicenseType)
            {
                case EnumLicenseType.eltUnlimited:
                    // int.MaxValue stands for no limit.
                    return int.MaxValue;
                case EnumLicenseType.eltLimitedDays:
                    // Example: generated on the 1st with 30 days, checked on the 11th gives 20.
                    return GetDaysBetweenDates(
                        license.GenerationDate.AddDays(license.NumberOfDays),
                        now);
                case EnumLicenseType.eltLimitedDate:
                    return GetDaysBetweenDates(
                        license.ExpirationDate,
                        now);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Gets the number of days the license lasts
        /// </summary>
        /// <param name="license">License to be evaluated</param>
        public static int GetDays(LicenseData license)
        {
            if (license == null)
                return 0;

            switch (license.LicenseType)
            {
                case EnumLicenseType.eltUnlimited:
                    return int.MaxValue;
                case EnumLicenseType.eltLimitedDays:
                    return license.NumberOfDays;
                case EnumLicenseType.eltLimitedDate:
                    // Length is from generation date to expiration date.
                    return GetDaysBetweenDates(
                        license.ExpirationDate,
                        license.GenerationDate);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Gets the organization related to the license
        /// </summary>
        /// <param name="licenseName">License to be evaluated</param>
        /// <returns>A string that represents the name of the organization that owns the license</returns>
        public static string GetLicensedTo(string licenseName)
        {
            // The license name must not be null; GetCleanLicenseName calls StartsWith on it.
            string licenseNameClean = GetCleanLicenseName(licenseName);

            // The built-in prefix is also the start of the extended prefix's wording, but the
            // strings differ ("trial" versus "extended trial"), so the order of the checks does
            // not matter.
            if (licenseNameClean.StartsWith(BuiltInLicensePreffix))
                return RemoveLicensePreffix(licenseNameClean, BuiltInLicensePreffix);

            if (licenseNameClean.StartsWith(ExtendedTrialLicensePreffix))
                return RemoveLicensePreffix(licenseNameClean, ExtendedTrialLicensePreffix);

            return licenseNameClean;
        }

        static bool IsLicenseExpired(DateTime expirationDate, DateTime now)
        {
            // Expiry is strict: on the exact expiration instant the license still counts as valid.
            return now > expirationDate;
        }

        static int GetDaysBetweenDates(DateTime after, DateTime before)
        {
            // Rounded to the nearest day, so 2.6 days gives 3 and 0.4 gives 0.
            int daysBetweenDates = (int)Math.Round((after - before).TotalDays);
            if (daysBetweenDates >= 0)
                return daysBetweenDates;

            // Never return a negative value. The server would then behave as if the license is unlimited.
            return 0;
        }

        static string GetCleanLicenseName(string licenseName)
        {
            // Drops a leading "[...]" block. A name that is only that block, or has no "]", is
            // returned trimmed as it is.
            if (!licenseName.StartsWith("[")) //no version number
                return licenseName.Trim();

            int iEndVersion = licenseName.IndexOf("]");
            if (iEndVersion == -1)
                return licenseName.Trim();

            if (iEndVersion == licenseName.Length - 1)
                return licenseName.Trim();

            return licenseName.Substring(iEndVersion + 1).Trim();
        }

        static string RemoveLicensePreffix(string cleanLicenseName, string licensePreffix)
        {
            string licensedTo = cleanLicenseName.Substring(licensePreffix.Length).Trim();

            // Example: "Plastic SCM trial license - Acme" gives "Acme".
            if (licensedTo.StartsWith(PreffixSeparator))
                return licensedTo.Substring(PreffixSeparator.Length).Trim();

            return licensedTo;
        }

        static bool MatchesLicenseTypePreffix(string licenseName, string licensePreffix)
        {
            string cleanLicenseName = GetCleanLicenseName(licenseName);

            return cleanLicenseName.StartsWith(licensePreffix);
        }
    }
}
