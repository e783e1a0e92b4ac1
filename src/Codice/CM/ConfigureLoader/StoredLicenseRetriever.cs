using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using SecurityManager.License;

namespace Codice.CM.ConfigureLoader
{
    /// <summary>
    /// Retriever of stored licenses
    /// </summary>
    public class StoredLicenseRetriever
    {
        LicenseData RetrievedLicense;

        /// <summary>
        /// Gets a stored license. If no license file is found and auto-renewal is enabled, it gets the one from the database
        /// Should not be used to check the current license but instead the found license version
        /// </summary>
        public static LicenseData GetStoredLicense()
        {
            // The license file takes precedence; the database is read only when there is no file
            // and auto-renewal is on.
            LicenseData licenseData = LicenseHelper.GetLicenseFromFile();
            if (licenseData == null && LicenseHelper.IsAutoRenewalEnabled())
                licenseData = GetStoredAutorenewalLicense();

            return licenseData;
        }

        static LicenseData GetStoredAutorenewalLicense()
        {
            // Returns null without opening a transaction when the repositories database is
            // missing.
            if (!RepositoryStoreFactory.Get().RepositoriesDatabaseExists())
                return null;

            StoredLicenseRetriever licenseRetriever =
                new StoredLicenseRetriever();
            licenseRetriever.Execute();

            return licenseRetriever.RetrievedLicense;
        }

        void Execute()
        {
            // The read runs inside a server transaction; the result is passed out through the
            // instance field.
            ExecuteServerTransactedCall.Run(
                delegate
                {
                    LoadLicense();
                });
        }

        void LoadLicense()
        {
            RetrievedLicense =
                DatabaseLicenseOperations.Retrieve();
        }
    }
}
