/*
 * Supplies a fixed unlimited license built in memory, and makes every other license operation a
 * no-op. Both GetLicense overloads return that one object, created lazily under a lock on the
 * instance, whatever flag is passed.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.License
{
    internal class AzureLicenseManager : ILicenseManager
    {
        public void Init()
        {
        }

        public LicenseData GetLicense()
        {
            lock (this)
            {
                // The license is built only once. Later calls return the same reference, so a
                // change one caller makes to it is seen by every other caller.
                if (mAzureLicense == null)
                {
                    mAzureLicense = LicenseData.GetLicenseData(
                        0,
                        "Azure Server",
                        -1,
                        DateTime.Now,
                        Features.Unity3D,
                        EnumLicenseType.eltUnlimited,
                        Edition.Enterprise,
                        int.MaxValue,
                        0,
                        MAJOR_VERSION_SUPPORTED);
                }
                return mAzureLicense;
            }
        }

        public void SetRepositoriesUsageData()
        {
        }

        public void SetRepositoryUsageData(RepId repId)
        {
        }

        public LicenseData GetLicense(bool bIsActualOlderDateNeeded)
        {
            return GetLicense();
        }

        public void UpdateLicense(byte[] licenseData)
        {
        }

        public void SetValidLicenseNotification(IValidLicenseNotification notification)
        {
        }

        public void Reload()
        {
        }

        /// <summary>
        /// Carried in the built license as its supported major version.
        /// </summary>
        const short MAJOR_VERSION_SUPPORTED = 6;

        LicenseData mAzureLicense;
    }
}
