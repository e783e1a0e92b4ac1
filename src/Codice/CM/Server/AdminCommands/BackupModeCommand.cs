/*
 * Runs the per-repository backup-mode actions "enter", "status" and "leave" on servers that are
 * not cloud servers and that use the file-system data layer. Execute checks the server kind and
 * the back end, resolves the organization id and the repository by name, and then forwards to
 * BackupMode. Two small adapters held in static fields give BackupMode.Enter access to the calls
 * and explicit transactions running on that repository, and to the count of running instances.
 */
using Codice.CM.Data;
using Codice.CM.Server.Annotate;
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe.Server;
using Codice.Utils;

namespace Codice.CM.Server.AdminCommands
{
    public static class BackupModeCommand
    {
        public static string Execute(string action, string repositoryName)
        {
            // All three checks below run before the action is examined. On a cloud server, a
            // non-file-system back end or an unknown repository, the action text never matters.
            if (ServerConf.Get().IsCloud1() || ServerConf.Get().IsCloud2())
                throw new Exception("Command not valid for Cloud servers.");

            if (!Datalayer.IsFsDatalayer)
                throw new Exception("Command only valid for Jet backends.");

            uint orgId = Organizations.GetOrganizationId(
                Organizations.GetIfConfigured());

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().
                GetRepositoryInfoByName(repositoryName);

            if (repInfo == null)
            {
                throw new Exception(string.Format(
                    "The repository {0} was not found.", repositoryName));
            }

            switch (action)
            {
                case "enter":
                    BackupMode.Enter(
                        orgId,
                        repInfo.Id,
                        mDataProvider,
                        mGetRunningInstances);

                    // "enter" and "leave" return an empty string; only "status" returns text,
                    // which comes from BackupMode.
                    return string.Empty;
                case "status":
                    return BackupMode.Status(orgId, repInfo.Id);
                case "leave":
                    BackupMode.Leave(orgId, repInfo.Id);

                    return string.Empty;
                default:
                    throw new Exception(string.Format(
                        "Action '{0}' is not valid for backup command.", action));
            }
        }

        /// <summary>
        /// Narrows the call log and the explicit transaction manager to one organization and
        /// repository, as BackupMode.IGetActiveCalls requires.
        /// </summary>
        class ActiveCallsDataProvider : BackupMode.IGetActiveCalls
        {
            List<PlasticMethodCall> BackupMode.IGetActiveCalls.GetRunningMethodCalls(
                uint orgId,
                RepId repId)
            {
                return CallLog.GetRunningMethodCallsForRepository(orgId, repId);
            }

            List<Guid> BackupMode.IGetActiveCalls.GetRunningExplicitTransactions(
                uint orgId,
                RepId repId)
            {
                return TransactionManager.Get().Explicit.GetRunningTransactions(orgId, repId);
            }
        }

        /// <summary>
        /// Reports the number of running instances from ServiceGarage through the interface that
        /// WaitForSingleRunningInstance defines.
        /// </summary>
        class GetRunningInstances : WaitForSingleRunningInstance.IGetRunningInstances
        {
            int WaitForSingleRunningInstance.IGetRunningInstances.Get()
            {
                return ServiceGarage.Get().GetRunningInstances();
            }
        }

        /// <summary>
        /// These fields are shared by every Execute call and are created once when the class is
        /// initialized.
        /// </summary>
        static BackupMode.IGetActiveCalls mDataProvider = new ActiveCallsDataProvider();
        static WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances =
            new GetRunningInstances();
    }
}
