/*
 * Reads the oldest recorded install date inside a server transaction; LicenseManager shows it as
 * both dates of a limited-by-days license. The result comes back through a field because the
 * transacted runner takes an action with no return value. On failure, it returns whatever
 * TryGetUsage left in the out parameter and logs whether that value is MinValue or a real date.
 */
using System;

using Codice.CM.Server;
using Codice.LogWrapper;

namespace SecurityManager.License
{
    internal class LimitedByDaysLicenseRetriever
    {
        internal DateTime RetrieveOlderInstallDate()
        {
            ExecuteServerTransactedCall.Run(RetrieveLicense);
            return mOlderInstallDate;
        }

        void RetrieveLicense()
        {
            bool bLimitedDaysExpired;

            // On success the date is returned without logging.
            if (UsageInformationChecker.TryGetUsage(out mOlderInstallDate, out bLimitedDaysExpired))
                return;

            // MinValue means no date was found, so LicenseManager tries again on its next request.
            if (mOlderInstallDate == DateTime.MinValue)
            {
                mLog.Error("Unable to retrieve the oldest installation date. No installation date can be detected.");
                return;
            }

            mLog.ErrorFormat(
                "Unable to retrieve the oldest installation date. Used the oldest detected installation date {0}.",
                mOlderInstallDate);
        }

        DateTime mOlderInstallDate;

        static readonly ILog mLog =
            LogManager.GetLogger("LicenseManager");
    }
}
