/*
 * Chooses the logo image file name from the stored license. The edition supplies the first part of
 * the name and the license kind supplies the second. With no stored license, or with an edition
 * other than Team, Enterprise or Cloud, the result is an empty string.
 */
using Codice.CM.Common;
using Codice.CM.ConfigureLoader;

namespace WebAdmin.Helpers
{
    public class LogoHelper
    {
        public static string GetImageName()
        {
            var licenseData = StoredLicenseRetriever.GetStoredLicense();
            if (licenseData == null)
            {
                return string.Empty;
            }

            // For example, an Enterprise license that is an extended trial gives
            // "logo-enterprise-extendedtrial.svg".
            switch ((Edition)licenseData.Edition)
            {
                case Edition.Team:
                    return GetImageName(TEAM_EDITION, licenseData);
                case Edition.Enterprise:
                    return GetImageName(ENTERPRISE_EDITION, licenseData);
                case Edition.Cloud:
                    return GetImageName(CLOUD_EDITION, licenseData);
                default:
                    return string.Empty;
            }
        }

        static string GetImageName(string editionName, LicenseData licenseData)
        {
            // Extended trial is checked before built-in, so a license that matches both still gets
            // "extendedtrial". A license that matches neither is treated as commercial.
            if (LicenseDataReader.IsExtendedTrialLicense(licenseData))
                return GetImageName(editionName, EXTENDEDTRIAL_LICENSE);

            if (LicenseDataReader.IsBuiltinLicense(licenseData))
                return GetImageName(editionName, TRIAL_LICENSE);

            return GetImageName(editionName, COMMERCIAL_LICENSE);
        }

        static string GetImageName(string editionName, string licenseType)
        {
            return string.Format("logo-{0}-{1}.svg", editionName, licenseType);
        }

        const string TEAM_EDITION = "team";
        const string ENTERPRISE_EDITION = "enterprise";
        const string CLOUD_EDITION = "cloud";

        const string EXTENDEDTRIAL_LICENSE = "extendedtrial";
        const string TRIAL_LICENSE = "trial";
        const string COMMERCIAL_LICENSE = "commercial";
    }
}
