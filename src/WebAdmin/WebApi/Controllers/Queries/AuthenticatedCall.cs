/*
 * Runs a server call as a given user. Every overload ends in RunForOrganization, which logs the
 * call as a web UI method and installs a call context carrying the user's credentials. It
 * optionally wraps the call in an explicit transaction and restores the previous context
 * afterwards.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.Configuration.Controllers;

namespace WebAdmin.WebApi.Controllers.Queries
{
    static class AuthenticatedCall
    {
        internal static T Run<T>(SEID seid, Func<T> call)
        {
            return Run<T>(seid, call, false);
        }

        internal static T Run<T>(SEID seid, Func<T> call, bool needsTransaction)
        {
            // The empty string stands as the organization for every call that does not go through
            // RunForOrganization.
            return RunForOrganization(string.Empty, seid, call, needsTransaction);
        }

        internal static void Run(SEID seid, Action call)
        {
            // The action is wrapped in a delegate that returns a dummy true, so the generic path
            // can run it.
            RunForOrganization<bool>(
                string.Empty,
                seid,
                delegate
                {
                    call();
                    return true;
                },
                false);
        }

        /// <summary>
        /// Runs the call for the organization without opening a transaction.
        /// </summary>
        internal static T RunForOrganization<T>(string organization, SEID seid, Func<T> call)
        {
            return RunForOrganization(organization, seid, call, false);
        }

        internal static T RunForOrganization<T>(string organization, SEID seid, Func<T> call, bool needsTransaction)
        {
            int iniTime = Environment.TickCount;

            StartWebUIMethod();

            // The caller's context is saved so that the finally block can put it back, whatever
            // the call does.
            CmCallContext previousContext = CmCallContext.Current.Get();

            TransactionManager transactionManager = TransactionManager.Get();

            Guid transactionId = Guid.Empty;

            try
            {
                CmCallContext.Current.SetNewCallContext(organization, BuildCredentials(seid));

                // The transaction is created only after the new context is set. It is committed
                // only if the call returns, and rolled back before rethrowing if the call throws.
                if (needsTransaction)
                    transactionId = transactionManager.Explicit.Create();

                T commandResult = call();

                if (needsTransaction)
                    transactionManager.Explicit.Commit(transactionId);

                return commandResult;
            }
            catch
            {
                if (needsTransaction)
                    transactionManager.Explicit.Rollback(transactionId);

                throw;
            }
            finally
            {
                // The log entry is closed and the context restored on success and failure alike;
                // the elapsed time is the TickCount difference in milliseconds.
                EndWebUIMethod(iniTime);
                CmCallContext.Current.Set(previousContext);
            }
        }

        internal static SEIDWorkingMode GetServerWorkingMode()
        {
            // The server configuration file is read again each time credentials are built. Its
            // working mode text must name a SEIDWorkingMode member exactly, because this
            // Enum.Parse call is case-sensitive and throws otherwise.
            ServerConfigData configData = 
                ServerConfigDataFile.Load(ConfigurationFiles.GetServerConfFilePath());

            string workingModeForCreate = configData.WorkingMode;
            return (SEIDWorkingMode)Enum.Parse(typeof(SEIDWorkingMode), workingModeForCreate);
        }

        private static Credentials BuildCredentials(SEID seid)
        {
            return new Credentials(seid, GetServerWorkingMode());
        }

        private static void StartWebUIMethod()
        {
            CallLog.StartWebUiMethod("127.0.0.1");
        }

        private static void EndWebUIMethod(int ini)
        {
            CallLog.EndMethod(0, "local", 0, 0,  0, 0, Environment.TickCount - ini, 0);
        }
    }
}
