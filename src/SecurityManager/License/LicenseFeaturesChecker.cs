/*
 * Answers edition and feature questions from the current license, and validates server
 * configuration against Team Edition limits. Each query loads the license afresh through the
 * nested LicenseRetriever, which asks the manager from LicenseManagerFactory. When auto-renewal is
 * on and the repositories database exists, that call is wrapped in a server transaction. Most
 * queries throw a plain Exception when no license is available, but IsAvailableGitServerMode
 * answers false instead. The configuration checks throw FeatureUnavailableException with a message
 * naming the setting that is not allowed.
 */
using System.IO;

using Codice.CM.Data;
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.License
{

    public static class LicenseFeaturesChecker
    {
        public static void CheckTeamEditionConfig(ServerConf serverConf)
        {
            LicenseData licData = LicenseRetriever.LoadLicense();

            if (licData == null)
                throw new System.Exception(LICENSE_NOT_FOUND);

            // Only Team Edition licenses are restricted; any other license accepts every
            // configuration checked below.
            if (!IsLimitedLicense(licData))
                return;

            // The checks run in this order and stop at the first exception: authentication mode,
            // then storage backend, then remoting channel.
            CheckValidAuthMode(serverConf.GetSEIDWorkingMode());
            CheckBackendConfig(serverConf.GetFsConfFilePath(), serverConf.GetDbConfFilePath());
            CheckChannelConfig(serverConf.RemotingConfigFile);
        }

        public static bool IsAvailableGitServerMode()
        {
            LicenseData licData = LicenseRetriever.LoadLicense();

            if (licData == null)
                return false;

            // A client name starting with Personal or Community, in any letter case, is not
            // commercial. For example, "community-x" gives false and "Acme" gives true.
            return IsCommercialLicense(licData.ClientName);
        }

        public static bool IsCloudEdition()
        {
            LicenseData licData = LicenseRetriever.LoadLicense();

            if (licData == null)
                throw new System.Exception(LICENSE_NOT_FOUND);

            return ((Edition)licData.Edition == Edition.Cloud);
        }

        public static bool IsDvcsEdition()
        {
            LicenseData licData = LicenseRetriever.LoadLicense();

            if (licData == null)
                throw new System.Exception(LICENSE_NOT_FOUND);

            return ((Edition)licData.Edition == Edition.Dvcs);
        }

        public static bool IsTubeEnabled()
        {
            LicenseData licData = LicenseRetriever.LoadLicense();

            if (licData == null)
                throw new System.Exception(LICENSE_NOT_FOUND);

            return licData.IsEnabled(Features.PlasticTube);
        }

        public static bool IsFloatingLicense(out int maxUsers, out int leaseTimeInMinutes)
        {
            LicenseData licData = LicenseRetriever.LoadLicense();

            if (licData == null)
                throw new System.Exception(LICENSE_NOT_FOUND);

            maxUsers = licData.UserNumber;

            leaseTimeInMinutes = licData.FloatingLeaseTimeInMinutes;

            // A lease time of zero is replaced by 30 minutes. maxUsers is filled from UserNumber
            // even when the floating feature is off and the method returns false.
            if (leaseTimeInMinutes == 0)
                leaseTimeInMinutes = 30; // default

            return licData.IsEnabled(Features.Floating);
        }

        public static bool IsApmTrackingEnabled()
        {
            LicenseData licData = LicenseRetriever.LoadLicense();

            if (licData == null)
                throw new System.Exception(LICENSE_NOT_FOUND);

            return licData.IsEnabled(Features.Apm);
        }

        static void CheckValidAuthMode(SEIDWorkingMode workingMode)
        {
            // Only the AD and LDAP modes are rejected; every other mode returns without error.
            if (((workingMode != SEIDWorkingMode.ADWorkingMode) &&
                (workingMode != SEIDWorkingMode.LDAPWorkingMode)))
                return;

            throw new FeatureUnavailableException(string.Format(
                INVALID_TEAM_EDITION_FEATURE_AUTH, workingMode.ToString()));
        }

        static void CheckBackendConfig(
            string fsConfFilePath,
            string dbConfFilePath)
        {
            // The data layer reports a problem as a non-empty message, which becomes the exception
            // text; null or empty means the backend is accepted.
            string result = Datalayer.CheckTeamEditionConfiguration(fsConfFilePath, dbConfFilePath);

            if (string.IsNullOrEmpty(result))
                return;

            throw new FeatureUnavailableException(result);
        }

        static void CheckChannelConfig(
            string remotingFilePath)
        {
            // A missing remoting file counts as having no UDT channel configured.
            if (!File.Exists(remotingFilePath))
                return;

            RemotingConfigParser remotingParser = RemotingConfigParser.FromFile(
                remotingFilePath);

            // Any non-empty UDT port means the UDT channel is configured, which Team Edition
            // rejects.
            if (string.IsNullOrEmpty(remotingParser.UdtPort))
                return;

            throw new FeatureUnavailableException(
                INVALID_TEAM_EDITION_FEATURE_UDT);
        }

        static bool IsCommercialLicense(string clientName)
        {
            System.StringComparison ignoreCase =
                System.StringComparison.OrdinalIgnoreCase;

            return
                !clientName.StartsWith("Personal", ignoreCase) &&
                !clientName.StartsWith("Community", ignoreCase);
        }

        static bool IsLimitedLicense(LicenseData licData)
        {
            return LicenseEditionTypes.IsTeamEdition(licData);
        }

        /// <summary>
        /// Keeps the loaded license in a field because the transacted runner takes an action with
        /// no return value.
        /// </summary>
        class LicenseRetriever
        {
            internal LicenseData mLicenseData;

            internal static LicenseData LoadLicense()
            {
                LicenseRetriever retriever = new LicenseRetriever();

                // The transaction is used only when auto-renewal is on and the repositories
                // database exists. In that case a load may read from, and store to, that database.
                bool bExecuteTransaction = LicenseHelper.IsAutoRenewalEnabled() &&
                    RepositoryStoreFactory.Get().RepositoriesDatabaseExists();

                if (!bExecuteTransaction)
                {
                    retriever.DoLoadLicense();
                    return retriever.mLicenseData;
                }

                ExecuteServerTransactedCall.Run(retriever.DoLoadLicense);
                return retriever.mLicenseData;
            }

            void DoLoadLicense()
            {
                mLicenseData = LicenseManagerFactory.Get().GetLicense();
            }
        }

        const string LICENSE_NOT_FOUND =
            "Plastic SCM server can't work without a license file.";

        const string INVALID_TEAM_EDITION_FEATURE_AUTH =
            "Team Edition does not support the specified authentication mode: [{0}].";

        const string INVALID_TEAM_EDITION_FEATURE_UDT =
            "Team Edition does not support the usage of UDT channel.";
    }

    /// <summary>
    /// Raised by the configuration checks above when a setting is not allowed by the license
    /// edition.
    /// </summary>
    public class FeatureUnavailableException : System.Exception
    {
        public FeatureUnavailableException(
            string message) : base(message)
        {
        }
    }
}
