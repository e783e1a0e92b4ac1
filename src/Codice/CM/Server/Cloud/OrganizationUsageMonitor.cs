/*
 * A scheduled job that drains the usage deltas held by ServerPartialUsage and writes them to
 * per-organization usage files, first per repository and then per user. Build registers it with
 * ActivityScheduler, and FlushUsage runs the same update on demand. Each organization is written
 * inside its own try/catch, so one failing organization is logged and the rest still proceed. An
 * outer try/catch keeps errors from escaping to the caller. ServerPartialUsage clears its data
 * when read, so deltas for an organization that fails or no longer exists are not retried.
 */
using Codice.LogWrapper;

namespace Codice.CM.Server.Cloud
{
    public class OrganizationUsageMonitor : IScheduledActivity
    {
        internal const int DEFAULT_UPDATE_TIME = 300000;

        /// <summary>
        /// Creates the monitor and registers it with the shared ActivityScheduler under the name
        /// "Update usage", using refreshFrequency as the interval.
        /// </summary>
        internal static OrganizationUsageMonitor Build(
            IGetOrganizationId getOrganizationId,
            IOrganizationExists organizationExists,
            int refreshFrequency)
        {
            OrganizationUsageMonitor monitor = new OrganizationUsageMonitor(
                getOrganizationId, organizationExists);

            ActivityScheduler.Get().RegisterActivity(
                monitor, refreshFrequency, "Update usage");

            return monitor;
        }

        /// <summary>
        /// Writes whatever has accumulated since the last run immediately, outside the schedule.
        /// </summary>
        internal void FlushUsage()
        {
            mLog.DebugFormat("Flush pending volatile organizations usage.");
            UpdateUsage();
        }

        /// <summary>
        /// An explicit interface implementation, so the scheduled run is reachable only through
        /// IScheduledActivity.
        /// </summary>
        void IScheduledActivity.Execute()
        {
            UpdateUsage();
        }

        OrganizationUsageMonitor(
            IGetOrganizationId getOrganizationId,
            IOrganizationExists organizationExists)
        {
            mGetOrganizationId = getOrganizationId;
            mOrganizationExists = organizationExists;
        }

        /// <summary>
        /// Repositories go first, then users. Each pass catches its own errors, so a failing
        /// repository pass does not stop the user pass.
        /// </summary>
        void UpdateUsage() 
        {
            UpdateUsagePerRepository();
            UpdateUsagePerUser();
        }

        void UpdateUsagePerRepository() 
        {
            try
            {
                // TickCount is read only to time the pass for the log. In an unchecked context the
                // difference stays correct across a counter wrap.
                int iUpdateStart = System.Environment.TickCount;

                // Reading also clears the accumulated per-repository data, so each delta is handed
                // over once.
                var usages = ServerPartialUsage.GetPartialRepositoryUsages();

                // A null result ends the pass without the summary log line.
                if (usages == null)
                    return;

                foreach (var usage in usages) 
                {
                    UpdateOrganizationUsagePerRepository(usage);
                }

                mLog.InfoFormat(
                    "Updated usage per repository for {0} organizations in {1} ms.",
                    usages.Count, System.Environment.TickCount - iUpdateStart);
            }
            catch (System.Exception ex)
            {
                // Only the message goes to the error level; the stack trace is logged at the debug
                // level below.
                mLog.ErrorFormat(
                    "Error updating organizations usage per repository. Error:{0}",
                    ex.Message);

                mLog.DebugFormat(
                    "Error updating organizations usage per repository. Error:{0}{1}{2}",
                    ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        void UpdateOrganizationUsagePerRepository(OrganizationPartialUsagePerRepository orgUsage)
        {
            try
            {
                int iUpdateStart = System.Environment.TickCount;

                // Usage for an organization that fails the existence check is dropped without
                // logging; it was already cleared when read.
                if (!mOrganizationExists.Exists(orgUsage.Organization))
                    return;

                // The file is addressed by the numeric id looked up from the organization name.
                UsagePerRepositoryFile.UpdateOrganizationUsage(
                    mGetOrganizationId.GetOrganizationId(orgUsage.Organization),
                    orgUsage);

                mLog.InfoFormat(
                    "Updated usage per repository for organization {0} ({1} repositories) in {2} ms.",
                    orgUsage.Organization, orgUsage.RepositoryUsagesCount,
                    System.Environment.TickCount - iUpdateStart);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating organization {0} usage per repository. Error:{1}",
                    orgUsage.Organization, ex.Message);

                mLog.DebugFormat(
                    "Error updating organization {0} usage per repository. Error:{1}{2}{3}",
                    orgUsage.Organization, ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as the per-repository pass, using the per-user deltas and UsagePerUserFile.
        /// </summary>
        void UpdateUsagePerUser() 
        {
            try
            {
                int iUpdateStart = System.Environment.TickCount;

                var usages = ServerPartialUsage.GetPartialUserUsages();

                if (usages == null)
                    return;

                foreach (var usage in usages) 
                {
                    UpdateOrganizationUsagePerUser(usage);
                }

                mLog.InfoFormat(
                    "Updated usage per user for {0} organizations in {1} ms.",
                    usages.Count, System.Environment.TickCount - iUpdateStart);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating organizations usage per user. Error:{0}",
                    ex.Message);

                mLog.DebugFormat(
                    "Error updating organizations usage per user. Error:{0}{1}{2}",
                    ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        void UpdateOrganizationUsagePerUser(OrganizationPartialUsagePerUser orgUsage)
        {
            try
            {
                int iUpdateStart = System.Environment.TickCount;

                // As in the per-repository write, usage for a missing organization is dropped.
                if (!mOrganizationExists.Exists(orgUsage.Organization))
                    return;

                UsagePerUserFile.UpdateOrganizationUsage(
                    mGetOrganizationId.GetOrganizationId(orgUsage.Organization),
                    orgUsage);

                mLog.InfoFormat(
                    "Updated usage per user for organization {0} ({1} users) in {2} ms.",
                    orgUsage.Organization, orgUsage.UserUsagesCount,
                    System.Environment.TickCount - iUpdateStart);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating organization {0} usage per user. Error:{1}",
                    orgUsage.Organization, ex.Message);

                mLog.DebugFormat(
                    "Error updating organization {0} usage per user. Error:{1}{2}{3}",
                    orgUsage.Organization, ex.Message, System.Environment.NewLine, ex.StackTrace);
            }
        }

        readonly IOrganizationExists mOrganizationExists;
        readonly IGetOrganizationId mGetOrganizationId;

        /// <summary>
        /// One "Usage" logger is shared by all monitor instances.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Usage");
    }
}
