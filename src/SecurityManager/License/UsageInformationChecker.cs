/*
 * Works out, from usage data kept in the databases, the oldest install date and whether a day
 * limit has expired, combining the repositories-level record with that of each upgraded
 * repository. The data for each source is loaded as a string and parsed into UsageInformation, and
 * failures in loading or parsing are logged and reported as false rather than thrown. The overall
 * result is false if any source fails, but every remaining source is still examined.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace SecurityManager.License
{
    //Static class for checking repository usage agains license restrictions
    public static class UsageInformationChecker
    {
        /// <summary>
        /// Takes the earliest install date across all sources and ORs their expired flags. For
        /// example, dates in March and January give January, and one expired source makes the flag
        /// true. When no source supplies a date, MinValue is returned instead of the MaxValue
        /// start.
        /// </summary>
        public static bool TryGetUsage(
            out DateTime olderInstallDate,
            out bool bLimitedByDaysExpired)
        {
            olderInstallDate = DateTime.MaxValue;
            bLimitedByDaysExpired = false;
            UsageInformation usageInfoAux;
            bool bResult = TryGetRepositoriesUsage(out usageInfoAux);
            if (bResult)
            {
                bLimitedByDaysExpired = usageInfoAux.LimitedDaysExpired;
                olderInstallDate = usageInfoAux.InstallDate;
            }

            List<RepId> repIdList = RepositoryQueryFactory.Get().GetRepIdList();
            foreach (RepId repId in repIdList)
            {
                // Repositories that are not upgraded are left out of both results and the success
                // flag.
                if (UpgradeManagerFactory.Get().IsRepositoryUpgraded(repId))
                {
                    if (!TryGetRepositoryUsage(repId, out usageInfoAux))
                    {
                        // A failed repository makes the result false, but the loop goes on with
                        // the others.
                        bResult = false;
                        continue;
                    }

                    if (usageInfoAux.InstallDate < olderInstallDate)
                        olderInstallDate = usageInfoAux.InstallDate;

                    bLimitedByDaysExpired =
                        bLimitedByDaysExpired || usageInfoAux.LimitedDaysExpired;
                }
            }

            if (olderInstallDate == DateTime.MaxValue)
                olderInstallDate = DateTime.MinValue;

            return bResult;
        }

        internal static bool TryGetRepositoriesUsage(out UsageInformation usage)
        {
            string usageData;
            try
            {
                usageData = DatabaseInfoFactory.Get().GetRepositoriesDatabaseInfoData();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was a problem trying to load database data for repositories. {0} {1}", 
                    ex.Message, ex.StackTrace);
                usage = null;
                return false;
            }

            // RepId.Invalid marks the repositories-level source, which GetUsageSource names in log
            // messages.
            return TryGetUsageInformation(RepId.Invalid, usageData, out usage);
        }

        internal static bool TryGetRepositoryUsage(RepId repId, out UsageInformation usage)
        {
            string usageData;
            try
            {
                usageData = DatabaseInfoFactory.Get().GetRepositoryDatabaseInfoData(repId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was a problem trying to load database data for repository {0}. {1} {2}", 
                    repId, ex.Message, ex.StackTrace);
                usage = null;
                return false;
            }

            return TryGetUsageInformation(repId, usageData, out usage);
        }

        /// <summary>
        /// Empty data, a parse exception or a null result each give false with a fatal log entry;
        /// only a successfully built UsageInformation gives true.
        /// </summary>
        static bool TryGetUsageInformation(RepId repId, string data, out UsageInformation usage)
        {
            usage = null;
            if (string.IsNullOrEmpty(data))
            {
                mLog.FatalFormat("Can't load information from {0}. The usage data is empty.",
                    GetUsageSource(repId));
                return false;
            }

            try
            {
                usage = new UsageInformation(data);
            }
            catch (Exception ex)
            {
                mLog.FatalFormat("Can't recover usage information from {0}. Error:{1}",
                    GetUsageSource(repId), ex.Message);
                return false;
            }

            if (usage == null)
            {
                mLog.FatalFormat("Can't recover usage information from {0}. The usage is empty.");
                return false;
            }
            return true;
        }

        static string GetUsageSource(RepId repId)
        {
            // Gives "repositories" for the repositories-level source and "rep:" followed by the id
            // for a single repository.
            return RepId.Invalid.Equals(repId) ? "repositories" : "rep:" + repId.ToString();
        }

        static readonly ILog mLog = LogManager.GetLogger("LicenseManager");
    }
}
