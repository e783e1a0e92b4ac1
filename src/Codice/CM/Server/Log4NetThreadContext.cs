/*
 * Sets and clears per-thread logging properties so that log lines carry the current transaction
 * id, user, organization and client machine. Init reads the transaction id from TransactionManager
 * and, when a call context exists, reads the other three from that context; without a context they
 * are blanked. Clean blanks all four. TransactionManager calls Init when a transaction is created
 * and Clean when it finishes.
 */
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class Log4NetThreadContext
    {
        public static void Init()
        {
            LogManager.SetThreadContextProperty(
                "TransactionID",
                TransactionManager.Get().GetCurrentTransaction().ToString());

            if (Codice.CM.Common.CmCallContext.Current.Get() != null)
            {
                // A context with no user logs "UNKNOWN", while the no-context branch below logs an
                // empty string.
                string userId = "UNKNOWN";
                Common.SEID seid = Common.CmCallContext.Current.GetUser();
                if (seid != null)
                    userId = seid.Data;

                LogManager.SetThreadContextProperty(
                    "UserId", userId);

                LogManager.SetThreadContextProperty(
                    "Organization", Common.CmCallContext.Current.GetOrganization());

                LogManager.SetThreadContextProperty(
                    "ClientMachine", Common.CmCallContext.Current.GetMachineName());
            }
            else
            {
                LogManager.SetThreadContextProperty(
                    "UserId", string.Empty);

                LogManager.SetThreadContextProperty(
                    "Organization", string.Empty);

                LogManager.SetThreadContextProperty(
                    "ClientMachine", string.Empty);
            }
        }

        /// <summary>
        /// Properties are set to empty strings rather than removed.
        /// </summary>
        public static void Clean()
        {
            LogManager.SetThreadContextProperty(
                "UserId", string.Empty);

            LogManager.SetThreadContextProperty(
                "Organization", string.Empty);

            LogManager.SetThreadContextProperty(
                "ClientMachine", string.Empty);

            LogManager.SetThreadContextProperty(
                "TransactionID", string.Empty);
        }
    }
}
