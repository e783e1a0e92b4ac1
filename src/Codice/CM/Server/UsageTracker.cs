/*
 * Collects server usage statistics and sends them to a tracking endpoint as an encrypted query
 * string. Execute runs as a scheduled activity and calls SendOrganizationUsage once per
 * organization. Each call checks the license validity flag, which the license manager updates
 * through SetValid, then builds a semicolon-separated record, encrypts it with TripleDES and sends
 * a GET to the URL from tracker.conf or the built-in default. Figures that need server data are
 * read inside ExecuteServerTransactedCall through small helper classes that store their result in
 * a field, since the delegate returns nothing. Any failure while sending is swallowed.
 */
using System;
using System.Net;
using System.IO;
using System.Reflection;
using System.Diagnostics;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.CM.Data;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Merge;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server
{
    /// <summary>
    /// Holds the license figures that go into the record; the tick fields stay -1 when no license
    /// is found.
    /// </summary>
    internal class TrackerLicenseInfo
    {
        public TrackerLicenseInfo()
        {
        }

        internal string ClientName;
        internal int LicensedUsers;
        internal long LicGenDateTicks = -1;
        internal long LicExpDateTicks = -1;
    }

    internal static class TrackerLicenseInfoLoader
    {
        internal static TrackerLicenseInfo Load()
        {
            LicenseData license = SecurityManager.License.LicenseManagerFactory.
                Get().GetLicense();

            TrackerLicenseInfo result = new TrackerLicenseInfo();

            if (license == null)
            {
                // With no license only ClientName is set, so the user count stays 0 and both dates
                // stay -1.
                result.ClientName = "Working with wrong license or no license";
                return result;
            }

            result.ClientName = license.ClientName;
            result.LicensedUsers = license.UserNumber;

            // For a limited-days license the period starts at the first recorded usage, not at the
            // license generation date. For example, a first usage plus a NumberOfDays of 30 gives
            // an expiry 30 days later.
            if (license.LicenseType == EnumLicenseType.eltLimitedDays)
            {
                DateTime trialGenDate = GetTrialLicGenDate();
                result.LicGenDateTicks = trialGenDate.Ticks;
                result.LicExpDateTicks = GetTrialLicExpDate(
                    trialGenDate, license).Ticks;
                return result;
            }

            result.LicGenDateTicks = GetNotTrialGenDate(license).Ticks;
            result.LicExpDateTicks = GetNotTrialExpDate(license).Ticks;

            return result;
        }

        static DateTime GetTrialLicGenDate()
        {
            return GetFirstTrialLicenseUsage();
        }

        static DateTime GetTrialLicExpDate(
            DateTime trialGenDate, LicenseData license)
        {
            return trialGenDate.AddDays(license.NumberOfDays);
        }

        static DateTime GetNotTrialGenDate(LicenseData license)
        {
            return license.GenerationDate;
        }

        /// <summary>
        /// Licenses that are neither limited-days nor limited-date report DateTime.MaxValue as
        /// their expiry.
        /// </summary>
        static DateTime GetNotTrialExpDate(LicenseData license)
        {
            if (license.LicenseType == EnumLicenseType.eltLimitedDate)
                return license.ExpirationDate;

            return DateTime.MaxValue;
        }

        static DateTime GetFirstTrialLicenseUsage()
        {
            TrialLicenseUsage trialLicenseUsage = new TrialLicenseUsage();
            // The usage lookup runs inside a server transaction, and the helper object carries its
            // out value back to the caller.
            ExecuteServerTransactedCall.Run(
                trialLicenseUsage.DoCalculateFirstUsage);

            return trialLicenseUsage.OlderInstallDate;
        }

        class TrialLicenseUsage
        {
            internal DateTime OlderInstallDate;

            internal void DoCalculateFirstUsage()
            {
                bool bTrialUsed;
                SecurityManager.License.UsageInformationChecker.TryGetUsage(
                    out OlderInstallDate, out bTrialUsed);
            }
        }
    }

    public class UsageTracker : IScheduledActivity, IValidLicenseNotification
    {
        public UsageTracker()
        {
            // Registers for validity notifications when constructed, so from then on the flag
            // follows the license manager.
            SecurityManager.License.LicenseManagerFactory.
                Get().SetValidLicenseNotification(this);
        }

        public void Execute()
        {
            OrganizationContext.ExecuteActionForAllOrganizations(
                new OrganizationContext.OrganizationAction(
                SendOrganizationUsage));
        }

        public void SetValid(
            bool bIsValid)
        {
            lock(mLock)
            {
                // Written under mLock, which IsLicenseValid also takes, so a read there never
                // overlaps this write.
                mIsValidLicense = bIsValid;
            }
        }

        void SendOrganizationUsage(
            string organization)
        {
            // Every exception is caught, so a failed send does not break the scheduled run;
            // nothing is retried or logged.
            try
            {
                if (!IsLicenseValid())
                    return;

                DoTheRequest(GetTrackerSite());
            }
            catch (Exception)
            {
            }
        }

        bool IsLicenseValid()
        {
            lock(mLock)
            {
                return mIsValidLicense;
            }
        }

        string GetTrackerSite()
        {
            string url = Codice.Utils.URLUtils.GetUrlFromConfigFile(
                TRACKER_URL_CONFIG_FILE);

            // A missing or empty config value falls back to the default site.
            if (string.IsNullOrEmpty(url))
                return  DEFAULT_TRACKER_SITE;

            return url;
        }

        void DoTheRequest(
            string site)
        {
            // Scratch buffer; the response body is read only to drain it.
            byte[] buff = new byte[8192];

            string dataToSend = GetDataToSend();

            // The encrypted record is placed in the value query parameter.
            string targetUrl = string.Format(
                TRACKER_REQUEST, site, dataToSend);

            HttpWebRequest httpWebRequest =
               (HttpWebRequest)WebRequest.Create(targetUrl);

            // Each request gets a new cookie container, so no cookies carry over between runs.
            CookieContainer cookieContainer = new CookieContainer();
            httpWebRequest.CookieContainer = cookieContainer;
            httpWebRequest.UserAgent = "PlasticSCM";

            // GetResponse throws a WebException for error status codes, which ends in the catch of
            // SendOrganizationUsage.
            HttpWebResponse httpWebResponse =
                (HttpWebResponse)httpWebRequest.GetResponse();

            Stream responseStream = httpWebResponse.GetResponseStream();

            try
            {
                int count = 0;
                // Reads until Read returns 0 and discards the data; the finally closes the
                // response even if a read throws.
                do
                {
                    count = responseStream.Read(buff, 0, buff.Length);
                }
                while ((count > 0));
            }
            finally
            {
                httpWebResponse.Close();
            }
        }

        string GetDataToSend()
        {
            string trackerVersion = Assembly.GetExecutingAssembly().
                GetName().Version.ToString();

            TrackerLicenseInfo licInfo = TrackerLicenseInfoLoader.Load();

            int activeUsers = GetActiveUsers();
            int inactiveUsers = GetInactiveUsers();
            RepositoryServerUsageStats itemStats = GetItemNumberStats();

            // The argument order must match the numbered placeholders in TRACK_DATA, and an index
            // with no argument makes string.Format throw a FormatException.
            string dataToSend = string.Format(
                TRACK_DATA,
                trackerVersion,               // 0
                licInfo.ClientName,           // 1
                licInfo.LicensedUsers,        // 2
                activeUsers,                  // 3
                inactiveUsers,                // 4
                Datalayer.GetBackendName(),   // 5
                GetOSVersion(),               // 6
                TransferStats.GetStats(),     // 7
                itemStats.BranchCount,        // 8
                itemStats.ChangesetCount,     // 9
                itemStats.RepositoryCount,    // 10
                itemStats.MergeCount,         // 11
                itemStats.RevisionCount,      // 12
                GetOSType(),                  // 13
                GetProcessType(),             // 14
                GetPeakMemoryUsage(),         // 15
                licInfo.LicGenDateTicks,      // 16
                licInfo.LicExpDateTicks,      // 17
                GetUptime(),                  // 18
                GetTotalCiTime(),             // 19
                GetReadTreeTime(),            // 20
                GetTotalFindMergeTime());     // 21

            return Encode(dataToSend);
        }

        int GetActiveUsers()
        {
            ActiveUsers activeUsers = new ActiveUsers();
            ExecuteServerTransactedCall.Run(
                activeUsers.CalculateActiveUsers);
            return activeUsers.NumUsers;
        }

        int GetInactiveUsers()
        {
            InactiveUsers inactiveUsers = new InactiveUsers();
            ExecuteServerTransactedCall.Run(
                inactiveUsers.CalculateInactiveUsers);
            return inactiveUsers.NumUsers;
        }

        string GetOSVersion()
        {
            return Codice.Utils.OSVersionName.GetOSVersionName();
        }

        RepositoryServerUsageStats GetItemNumberStats()
        {
            ItemNumberStatsCalculation itemNumberStatsCalculation =
                new ItemNumberStatsCalculation();
            ExecuteServerTransactedCall.Run(
                itemNumberStatsCalculation.DoCalculateItemNumberStats);
            return itemNumberStatsCalculation.Result;
        }

        string GetOSType()
        {
            return Codice.Utils.OSVersionName.GetOSArchitectureType();
        }

        string GetProcessType()
        {
            // IntPtr is 4 bytes in a 32-bit process and 8 bytes in a 64-bit one.
            if (IntPtr.Size == 4)
                return "32 bits";

            return "64 bits";
        }

        long GetPeakMemoryUsage()
        {
            Process process = Process.GetCurrentProcess();

            // Dividing bytes by 1048576 gives whole megabytes, truncated: 524288000 bytes reports
            // 500.
            return Convert.ToInt32(process.PeakWorkingSet64 / 1048576);
        }

        int GetUptime()
        {
            // Dividing the milliseconds since SystemRunner.InitTime by 3600000 gives whole hours,
            // truncated: 5,400,000 ms reports 1.
            return (Environment.TickCount - SystemRunner.InitTime) / 3600000;
        }

        long GetTotalCiTime()
        {
            return CheckinOperation.GetTotalCiTime();
        }

        long GetReadTreeTime()
        {
            return Datalayer.GetTreeReaderReadTime();
        }

        long GetTotalFindMergeTime()
        {
            return MergeTree.GetTotalFindMergeTime();
        }

        string Encode(
            string str)
        {
            // Whatever reads the record must decrypt it with the same key and TripleDES mode.
            return CryptoServices.Encrypt(
                str, "<tracker-encryption-key>",
                CryptoServices.EncryptionMode.TripleDES);
        }

        /// <summary>
        /// Each helper class runs its method inside ExecuteServerTransactedCall and leaves the
        /// answer in a field, which the caller reads after Run returns.
        /// </summary>
        class ActiveUsers
        {
            internal int NumUsers;

            internal void CalculateActiveUsers()
            {
                NumUsers = SeidActivatorFactory.Get().GetNumActiveUsers();
            }
        }

        class InactiveUsers
        {
            internal int NumUsers;

            internal void CalculateInactiveUsers()
            {
                NumUsers = SeidActivatorFactory.Get().GetNumInactiveUsers();
            }
        }

        class ItemNumberStatsCalculation
        {
            internal RepositoryServerUsageStats Result;

            /// <summary>
            /// Result stays null if the transacted call never runs this method.
            /// </summary>
            internal void DoCalculateItemNumberStats()
            {
                Result = RepositoryQueryFactory.Get().
                    GetRepositoryServerUsageStats();
            }
        }

        const string DEFAULT_TRACKER_SITE =
          "http://downloads.example/usage/tracker/tracker50";

        const string TRACKER_REQUEST = "{0}?value={1}";

        const string TRACKER_URL_CONFIG_FILE = "tracker.conf";

        /// <summary>
        /// Twenty-two fields, numbered 0 to 21, separated by semicolons with none after the last;
        /// they must stay in step with the argument list in GetDataToSend.
        /// </summary>
        string TRACK_DATA =
          "{0};" +  // 0. tracker_version
          "{1};" +  // 1. client
          "{2};" +  // 2. licensed-users
          "{3};" +  // 3. active-users
          "{4};" +  // 4. inactive-users
          "{5};" +  // 5. datalayer
          "{6};" +  // 6. os-version
          "{7};" +  // 7. transfer stats
          "{8};" +  // 8. branch-count
          "{9};" +  // 9. changeset-count
          "{10};" + // 10. repository-count
          "{11};" + // 11. merge-count
          "{12};" + // 12. revision-count
          "{13};" + // 13. os-type
          "{14};" + // 14. process-type
          "{15};" + // 15. peak-memory (MB)
          "{16};" + // 16. generation date (ticks)
          "{17};" + // 17. expiration date (ticks)
          "{18};" + // 18. server uptime (hours)
          "{19};" + // 19. total time in ci
          "{20};" + // 20. total time in tree read
          "{21}";   // 21. total time in find merge

        /// <summary>
        /// Guards mIsValidLicense.
        /// </summary>
        object mLock = new object();

        /// <summary>
        /// Starts true, so usage is sent until the license manager reports otherwise.
        /// </summary>
        bool mIsValidLicense = true;
    }
}
