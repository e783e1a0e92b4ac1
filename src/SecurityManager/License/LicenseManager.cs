/*
 * Loads, validates, caches and periodically reloads the server license. Init loads and checks the
 * license inside a server transaction, then registers a scheduled activity that calls Reload.
 * Licenses come, in order of preference, from a testing license under unit tests, an internal
 * testing license if one is set, and then either the database or a remote download when
 * auto-renewal is on, or the license file when it is off. After a check, a passing license
 * replaces the cached one and sets the server's maximum user count. A failing license marks the
 * server's license status as wrong, and an expired limited-by-days license also gets its usage
 * records flagged in the database. GetLicense hands out copies of the cached license made under
 * mLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.License;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace SecurityManager.License
{
    public class LicenseManager : ILicenseManager
    {
        public void Init()
        {
            LoadLicense();
            RegisterActivities();
        }

        /// <summary>
        /// Returns the license to be used in the server.
        /// </summary>
        public LicenseData GetLicense()
        {
            // Passing false returns the stored dates unchanged, even for limited-by-days licenses.
            return GetLicense(false);
        }

        /// <summary>
        /// Returns the license to be used in the server.
        /// There may be cases in which the client can be using a limited days license.
        /// </summary>
        public LicenseData GetLicense(bool bIsActualOlderDateNeeded)
        {
            // The fields are copied into a new object so that callers, and the date overwrite
            // below, never change the cached license.
            LicenseData licData = new LicenseData();
            lock (mLock)
            {
                // With nothing cached yet, the license is loaded here directly. This skips the
                // status check and the max-user update that LoadAndCheckLicense performs.
                if (mCurrentLicense == null)
                    mCurrentLicense = DoLoadLicense();

                // Null means that no source produced a license.
                if (mCurrentLicense == null)
                    return null;

                licData.ClientName = mCurrentLicense.ClientName;
                licData.ExpirationDate = mCurrentLicense.ExpirationDate;
                licData.GenerationDate = mCurrentLicense.GenerationDate;
                licData.LicenseType = mCurrentLicense.LicenseType;
                licData.Edition = mCurrentLicense.Edition;
                licData.NumberOfDays = mCurrentLicense.NumberOfDays;
                licData.UserNumber = mCurrentLicense.UserNumber;
                licData.Features = mCurrentLicense.Features;
                licData.FloatingLeaseTimeInMinutes = mCurrentLicense.FloatingLeaseTimeInMinutes;
            }

            // For limited-by-days licenses, both dates are replaced by the oldest install date,
            // which is fetched once and reused on later calls.
            if (!bIsActualOlderDateNeeded)
                return licData;

            if (licData.LicenseType != EnumLicenseType.eltLimitedDays)
                return licData;

            // MinValue means the date has not been fetched yet. If the retriever itself returns
            // MinValue, the fetch is repeated on the next call.
            if (mOlderInstallDate == DateTime.MinValue)
                mOlderInstallDate = new LimitedByDaysLicenseRetriever().RetrieveOlderInstallDate();

            licData.GenerationDate = mOlderInstallDate;
            licData.ExpirationDate = mOlderInstallDate;

            return licData;
        }

        public void UpdateLicense(byte[] licenseData)
        {
            // The file is written before the reload. A license that fails the check therefore
            // stays on disk but is not cached, and DoLoadLicense reads the file only when
            // auto-renewal is off.
            LicenseHelper.SaveLicenseToFile(licenseData);
            LoadAndCheckLicense();
        }

        public void SetRepositoriesUsageData()
        {
            // Runs in a server transaction and stores a fresh usage record whose install date and
            // last-usage date are both the current time.
            ExecuteServerTransactedCall.Run(DoSetRepositoriesUsageData);
        }

        public void SetValidLicenseNotification(IValidLicenseNotification licenseExpiredNotification)
        {
            mLicenseExpiredNotification = licenseExpiredNotification;
        }

        void DoSetRepositoriesUsageData()
        {
            UsageInformation usage = new UsageInformation(System.DateTime.Now);
            DatabaseInfoFactory.Get().SaveRepositoriesDatabaseInfoData(usage.ToString());
        }

        public void SetRepositoryUsageData(RepId repId)
        {
            UsageInformation usage = new UsageInformation(System.DateTime.Now);
            // Unlike the all-repositories variant, this one opens no transaction of its own.
            DatabaseInfoFactory.Get().SaveRepositoryDatabaseInfoData(repId, usage.ToString());
        }

        public void Reload()
        {
            // Called on each run of ReloadLicenseActivity.
            ExecuteServerTransactedCall.Run(ReloadAndCheckLicense);
        }

        bool DoCheckLicense(LicenseData lic)
        {
            // lic may be null; the checker turns null into a missing-license status.
            LicenseStatus status = LicenseStatusChecker.CheckLicenseUsage(lic);

            // The registered receiver, if any, learns the result of every check, valid or not.
            if (mLicenseExpiredNotification != null)
                mLicenseExpiredNotification.SetValid(status.Valid);

            if (status.Valid)
            {
                ServerStatus.Get().ResetLicenseStatus();
                return true;
            }

            SetServerInInvalidLicenseStatus(status);
            return false;
        }

        LicenseData DoLoadLicense()
        {
            // Unit tests get a testing license and a five-user cap. This path writes
            // mCurrentLicense itself and skips the tube update below.
            if (ServerConf.UnitTesting)
            {
                ServerSettings.Get().SetMaxUserNumber(5);
                mCurrentLicense = LicenseHelper.LoadTestingLicense();
                return mCurrentLicense;
            }

            // mInternalLicense is set only by DoLoadInternalLicense.
            LicenseData licData = mInternalLicense;

            if (licData != null)
                return licData;

            licData = LicenseHelper.IsAutoRenewalEnabled() ?
                GetAutoRenewedLicense() :
                LicenseHelper.GetLicenseFromFile();

            // The tube feature flag is refreshed on every load outside unit tests, and is cleared
            // when no license was found.
            bool isTubeEnabled = licData != null && licData.IsEnabled(Features.PlasticTube);

            ServerStatus.Get().GetTubeStatus().SetPlasticTubeFeature(isTubeEnabled);

            return licData;
        }

        LicenseData GetAutoRenewedLicense()
        {
            // A valid license already in the database is used without contacting the remote
            // service. Otherwise the download is parsed and, if it parses, its raw bytes are saved
            // to the database.
            bool repositoriesDatabaseExists = RepositoryStoreFactory.Get().RepositoriesDatabaseExists();

            if (repositoriesDatabaseExists)
            {
                LicenseData licData = DatabaseLicenseOperations.Retrieve();

                // Retrieve may return null, which the checker reports as invalid, so the download
                // below runs.
                if (LicenseStatusChecker.CheckLicenseUsage(licData).Valid)
                    return licData;
            }

            byte[] licenseData = LicenseDownloader.DownloadLicenseData();
            LicenseData result = GetLicense(licenseData);

            // The bytes are stored even if the parsed license later fails the status check.
            if (repositoriesDatabaseExists && result != null)
                DatabaseLicenseOperations.Store(licenseData);

            return result;
        }

        /// <summary>
        /// The Conditional attribute drops calls to this method unless the DONT_LOAD_LIC symbol is
        /// defined where the call is compiled.
        /// </summary>
        [Conditional("DONT_LOAD_LIC")]
        void DoLoadInternalLicense()
        {
            System.Console.WriteLine("using plastic scm testing license");
            mInternalLicense = LicenseHelper.LoadTestingLicense();
        }

        LicenseData DoLoadRenewLicense()
        {
            // On reload under auto-renewal, the download is always tried first, whatever the
            // database holds. The database copy is used only when the download gives nothing
            // parsable.
            byte[] remoteLicenseData = LicenseDownloader.DownloadLicenseData();

            LicenseData remoteLicense = GetLicense(remoteLicenseData);

            LicenseData databaseLicense = DatabaseLicenseOperations.Retrieve();

            if (remoteLicense == null)
                return databaseLicense;

            // ClientName and FloatingLeaseTimeInMinutes are not compared, so a download differing
            // only in those is not stored.
            if (!LicensesAreEqual(remoteLicense, databaseLicense))
                DatabaseLicenseOperations.Store(remoteLicenseData);

            return remoteLicense;
        }

        internal void LoadLicense()
        {
            ExecuteServerTransactedCall.Run(LoadAndCheckLicense);
        }

        void SetServerInInvalidLicenseStatus(LicenseStatus status)
        {
            // The steps run in this order: the server status is marked wrong, a fatal entry is
            // logged, then usage records are optionally flagged.
            ServerStatus.Get().SetLicenseWrongStatus(status.Exception);

            mLog.Fatal(status.LogError);

            if (!status.SetLimitedByDaysExpired)
                return;

            SetLimitedByDaysExpired();
        }

        bool LicensesAreEqual(LicenseData downloadedLicense, LicenseData databaseLicense)
        {
            // Two nulls count as equal; exactly one null counts as different.
            if (downloadedLicense == null && databaseLicense == null)
                return true;

            if (downloadedLicense == null || databaseLicense == null)
                return false;

            return
                downloadedLicense.UserNumber == databaseLicense.UserNumber &&
                downloadedLicense.LicenseType == databaseLicense.LicenseType &&
                downloadedLicense.Edition == databaseLicense.Edition &&
                downloadedLicense.ExpirationDate == databaseLicense.ExpirationDate &&
                downloadedLicense.NumberOfDays == databaseLicense.NumberOfDays &&
                downloadedLicense.GenerationDate == databaseLicense.GenerationDate &&
                downloadedLicense.Features == databaseLicense.Features;
        }

        void ReloadAndCheckLicense()
        {
            LicenseData lic;

            if (LicenseHelper.IsAutoRenewalEnabled())
            {
                lic = DoLoadRenewLicense();
            }
            else
            {
                lic = DoLoadLicense();
            }

            // A failing license leaves the previous cached license and user cap in place, while
            // the server status is marked wrong.
            if (!DoCheckLicense(lic))
                return;

            SetNewLicense(lic);
        }

        void SetNewLicense(LicenseData lic)
        {
            lock (mLock)
            {
                mCurrentLicense = lic;

                bool hasUnlimitedUsers = IsUnlimitedUsers(lic);

                // The UnlimitedUsers feature overrides UserNumber, and the cap becomes
                // int.MaxValue.
                int maxUsers = hasUnlimitedUsers ? int.MaxValue : lic.UserNumber;

                ServerSettings.Get().SetMaxUserNumber(maxUsers);

                mLog.InfoFormat(
                    "License loaded. Users {0}; Type {1}; Generated {2}; Expires {3}; Client {4}; Features {5}",
                    hasUnlimitedUsers ? "<UNLIMITED>" : maxUsers.ToString(),
                    lic.LicenseType,
                    lic.GenerationDate,
                    lic.ExpirationDate,
                    lic.ClientName,
                    lic.Features);
            }
        }

        bool IsUnlimitedUsers(LicenseData lic)
        {
            return lic.IsEnabled(Features.UnlimitedUsers);
        }

        void LoadAndCheckLicense()
        {
            // Under auto-renewal this path prefers a valid database copy over downloading, unlike
            // ReloadAndCheckLicense.
            LicenseData lic = DoLoadLicense();

            if (!DoCheckLicense(lic))
                return;

            SetNewLicense(lic);
        }

        void SetLimitedByDaysExpired()
        {
            // Joins the current transaction if there is one. Only when none is active (an empty
            // Guid or NO_TRANSACTION) does it create, commit or roll back its own.
            Guid current = TransactionManager.Get().GetCurrentTransaction();

            bool needCommit = current.Equals(Guid.Empty) ||
                current.Equals(Constants.NO_TRANSACTION);
            
            if (needCommit)
                TransactionManager.Get().Explicit.Create();

            try
            {
                UsageInformation usage;
                // The global usage record is flagged first, then each repository's record. Records
                // already flagged, or ones that cannot be read, are left as they are.
                if (UsageInformationChecker.TryGetRepositoriesUsage(out usage))
                {
                    if (!usage.LimitedDaysExpired)
                    {
                        usage.LimitedDaysExpired = true;
                        DatabaseInfoFactory.Get().SaveRepositoriesDatabaseInfoData(usage.ToString());
                    }
                }

                List<RepId> repIds = 
                    RepositoryQueryFactory.Get().GetRepIdList();

                foreach (RepId repId in repIds)
                {
                    if (UsageInformationChecker.TryGetRepositoryUsage(repId, out usage))
                    {
                        if (!usage.LimitedDaysExpired)
                        {
                            usage.LimitedDaysExpired = true;
                            DatabaseInfoFactory.Get().SaveRepositoryDatabaseInfoData(repId, usage.ToString());
                        }
                    }
                }
                
                if (needCommit)
                    TransactionManager.Get().Explicit.Commit();
            }
            catch (Exception)
            {
                // Any failure is swallowed. With its own transaction the writes are rolled back;
                // otherwise they are left to the outer transaction.
                if (needCommit)
                    TransactionManager.Get().Explicit.Rollback();
            }
        }

        void RegisterActivities()
        {
            lock (mLock)
            {
                // The flag is cleared only for non-enterprise setups. On an enterprise setup, each
                // call registers another reload activity.
                if (!mbNeedRegisterActivities)
                    return;

                mReloadLicenseActivity = new ReloadLicenseActivity(this);
                ActivityScheduler.Get().RegisterActivityStartExecuteNow(
                    mReloadLicenseActivity, LICENSE_FREQ, "Reload license");

                if (ServerConf.Get().IsEnterpriseSetup())
                {
                    mLog.InfoFormat("Enterprise setup. Usage and tracker disabled.");
                    return;
                }

                mbNeedRegisterActivities = false;
            }
        }

        LicenseData GetLicense(byte[] licenseData)
        {
            try
            {
                // Parses the license the same way as DatabaseLicenseOperations.Retrieve, but from
                // raw bytes rather than Base64.
                return LicenseReader.ReadLicenseData(licenseData,
                    !ServerConf.Get().IsFIPSCompliant());
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error decrypting the license data (autorenewal). Error: {0}", e.Message);
                mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// MinValue marks the oldest install date as not fetched yet.
        /// </summary>
        DateTime mOlderInstallDate = DateTime.MinValue;

        bool mbNeedRegisterActivities = true;

        readonly object mLock = new object();

        /// <summary>
        /// 6 × 60 × 60 × 1000 = 21,600,000 milliseconds.
        /// </summary>
        const int LICENSE_FREQ = 21600000; // 6 hours

        IValidLicenseNotification mLicenseExpiredNotification = null;

        ReloadLicenseActivity mReloadLicenseActivity = null;

        /// <summary>
        /// Replaced only under mLock, by SetNewLicense, GetLicense or the unit-test load path.
        /// </summary>
        LicenseData mCurrentLicense = null;

        LicenseData mInternalLicense;

        static readonly ILog mLog =
            LogManager.GetLogger("LicenseManager");
    }
}
