/*
 * Runs the server-wide read-only mode actions "enter", "status" and "leave" through ReadonlyMode.
 * Unlike the backup command it does no organization, repository, cloud or back-end checks. Enter
 * receives adapters that list every running method call and explicit transaction and that report
 * the running instance count.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using PlasticPipe.Server;

namespace Codice.CM.Server.AdminCommands
{
    public static class ReadonlyCommand
    {
        public static string Execute(string action)
        {
            switch (action)
            {
                case "enter":
                    ReadonlyMode.Enter(mDataProvider, mGetRunningInstances);

                    return string.Empty;
                case "status":
                    return ReadonlyMode.Status();
                case "leave":
                    ReadonlyMode.Leave();

                    return string.Empty;
                default:
                    // Any other action, including null, throws a CmException with a message key,
                    // whereas BackupModeCommand throws a plain Exception.
                    throw new CmException("ADMIN_CMD_READONLY_INVALID_ACTION", action);
            }
        }

        /// <summary>
        /// Has the same shape as the backup adapter but applies no organization or repository
        /// filter, so it sees calls and transactions across the whole server.
        /// </summary>
        class ActiveCallsDataProvider : ReadonlyMode.IGetActiveCalls
        {
            List<Guid> ReadonlyMode.IGetActiveCalls.GetRunningExplicitTransactions() { 
                return TransactionManager.Get().Explicit.GetRunningTransactions(); 
            }
            List<PlasticMethodCall> ReadonlyMode.IGetActiveCalls.GetRunningMethodCalls()
            {
                return CallLog.GetRunningMethodCalls();
            }
        }

        class GetRunningInstances : WaitForSingleRunningInstance.IGetRunningInstances
        {
            int WaitForSingleRunningInstance.IGetRunningInstances.Get()
            {
                return ServiceGarage.Get().GetRunningInstances();
            }
        }

        static readonly ReadonlyMode.IGetActiveCalls mDataProvider = new ActiveCallsDataProvider();
        static readonly WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances =
            new GetRunningInstances();
    }
}
