/*
 * Runs a delegate inside an explicit server transaction, under a temporary call context whose
 * credentials are built from SEIDConsts.EVERYBODY_SEID and the configured SEID working mode. If
 * the thread is already in a transaction, the delegate simply runs inside it. Run and RunFunc
 * follow the same sequence: call the optional begin hook, save the caller's context and install a
 * new one that keeps its organization, then create the explicit transaction and either commit it
 * or roll it back. In a finally block they restore the saved context and call the optional end
 * hook. Failures are logged and rethrown after rollback.
 */
using Codice.CM.Common;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class ExecuteServerTransactedCall
    {
        public delegate void TransactedDelegate();

        public static void Run(TransactedDelegate call)
        {
            // When a transaction is already current, the hooks, the context swap and the commit
            // are all skipped, so the outer transaction decides whether to commit or roll back.
            if (IsAlreadyTransacted())
            {
                call();
                return;
            }

            if (mBeginRunDelegate != null)
                mBeginRunDelegate();

            CmCallContext ctxBackup = BeginInternalCall();

            try
            {
                RunInternalCall(call);
            }
            finally
            {
                // Restoring runs even if the call or the commit throws, so the caller gets back
                // its own context, which may be null.
                EndInternalCall(ctxBackup);

                if (mEndRunDelegate != null)
                    mEndRunDelegate();
            }
        }

        public static T RunFunc<T>(System.Func<T> call)
        {
            if (IsAlreadyTransacted())
                return call();

            if (mBeginRunDelegate != null)
                mBeginRunDelegate();

            CmCallContext ctxBackup = BeginInternalCall();

            try
            {
                return RunFuncInExplictTransaction(call);
            }
            finally
            {
                EndInternalCall(ctxBackup);

                if (mEndRunDelegate != null)
                    mEndRunDelegate();
            }
        }

        /// <summary>
        /// Does the same as RunInternalCall but returns the delegate's result. The result is
        /// returned only after Commit succeeds.
        /// </summary>
        static T RunFuncInExplictTransaction<T>(System.Func<T> call)
        {
            TransactionManager.Get().Explicit.Create();

            try
            {
                T result = call();
                TransactionManager.Get().Explicit.Commit();

                return result;
            }
            catch (System.Exception ex)
            {
                // The catch also covers a throwing Commit, so a failed commit is rolled back as
                // well before the exception is rethrown.
                TransactionManager.Get().Explicit.Rollback();
                mLog.Error(ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// The hooks are static and shared by every caller on every thread. A null hook is skipped.
        /// </summary>
        public static void SetBeginRunDelegate(TransactedDelegate begin)
        {
            mBeginRunDelegate = begin;
        }

        public static void SetEndRunDelegate(TransactedDelegate end)
        {
            mEndRunDelegate = end;
        }

        static void RunInternalCall(TransactedDelegate call)
        {
            TransactionManager.Get().Explicit.Create();

            try
            {
                call();
                TransactionManager.Get().Explicit.Commit();
            }
            catch (System.Exception ex)
            {
                TransactionManager.Get().Explicit.Rollback();
                mLog.Error(ex.Message);
                mLog.Debug(ex.StackTrace);
                throw;
            }
        }

        static CmCallContext BeginInternalCall()
        {
            // The current context, which may be null, is returned so EndInternalCall can restore
            // it. The organization is carried over only when a context exists; otherwise the new
            // context gets null.
            CmCallContext ctx = CmCallContext.Current.Get();

            string currentOrganization = null;
            if (ctx != null)
                currentOrganization = CmCallContext.Current.GetOrganization();

            CmCallContext.Current.SetNewCallContext(
                currentOrganization,
                new Credentials(SEIDConsts.EVERYBODY_SEID, ServerConf.Get().GetSEIDWorkingMode()));

            return ctx;
        }

        static void EndInternalCall(CmCallContext ctxBackup)
        {
            CmCallContext.Current.Set(ctxBackup);
        }

        static bool IsAlreadyTransacted()
        {
            // Reads the thread's current transaction id from TransactionManager's thread storage.
            return !TransactionManager.Get().GetCurrentTransaction().Equals(Constants.NO_TRANSACTION);
        }

        static TransactedDelegate mBeginRunDelegate = null;
        static TransactedDelegate mEndRunDelegate = null;

        static readonly ILog mLog = LogManager.GetLogger("ExecuteServerTransactedCall");
    }
}
