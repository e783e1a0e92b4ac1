/*
 * Loads, reloads and updates license data, records repository usage, and accepts a target to
 * notify about license validity.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public interface ILicenseManager
    {
        void Init();
        void Reload();

        LicenseData GetLicense();
        LicenseData GetLicense(bool bIsActualOlderDateNeeded);
        void UpdateLicense(byte[] licenseData);

        void SetRepositoriesUsageData();
        void SetRepositoryUsageData(RepId repId);

        void SetValidLicenseNotification(IValidLicenseNotification notification);
    }
}
