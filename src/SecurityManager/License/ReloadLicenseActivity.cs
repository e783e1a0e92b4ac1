/*
 * Scheduled task that calls LicenseManager.Reload once for each organization on every run. The
 * organization name is not passed on, so the same manager is reloaded once per organization.
 */
using Codice.CM.Server;

namespace SecurityManager.License
{
    internal class ReloadLicenseActivity : IScheduledActivity
    {
        internal ReloadLicenseActivity(LicenseManager licenseManager)
        {
            mLicenseManager = licenseManager;
        }

        public void Execute()
        {
            OrganizationContext.ExecuteActionForAllOrganizations(
                CheckOrganizationLicense);
        }

        void CheckOrganizationLicense(string organization)
        {
            mLicenseManager.Reload();
        }

        LicenseManager mLicenseManager;
    }
}
