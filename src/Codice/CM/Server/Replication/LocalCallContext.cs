using System;

using Codice.CM.Common;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Carries a caller's CmCallContext onto a worker thread. Each Set variant also registers the
    /// thread's current transaction with the TransactionManager.
    /// </summary>
    public class LocalCallContext
    {
        internal LocalCallContext(CmCallContext ctx)
        {
            mCallContext = ctx;
        }

        /// <summary>
        /// The transaction is cleared after the context is copied, so the worker starts without the
        /// caller's transaction.
        /// </summary>
        internal void SetImplicitTransaction()
        {
            CmCallContext.Current.Set(mCallContext);
            CmCallContext.Current.CleanCurrentTransaction();

            TransactionManager.Get().SaveCurrentTransaction(
                CmCallContext.Current.GetCurrentTransaction());
        }

        /// <summary>
        /// Joins the worker to the existing transaction trId instead of starting clean.
        /// </summary>
        internal void RestoreTransaction(Guid trId)
        {
            CmCallContext.Current.Set(mCallContext);
            CmCallContext.Current.SetCurrentTransaction(trId);

            TransactionManager.Get().SaveCurrentTransaction(
                CmCallContext.Current.GetCurrentTransaction());
        }

        internal void Set()
        {
            CmCallContext.Current.Set(mCallContext);
            TransactionManager.Get().SaveCurrentTransaction(
                CmCallContext.Current.GetCurrentTransaction());
        }

        internal void Clean()
        {
            // Clean() is called when we want to return to the thread pool, and Clean current context.
            // However if this thread has opened a transaction, this information will be there when
            // the thread is reused, since it's a ContextSlot. This can cause problems, in particular,
            // entering in the same transaction pretending to be other user.
            // It will clean up transaction context.
            TransactionManager.Get().CleanUpTransactedDataForInternalThread();
            // Transacted data is released first, while the context that owns it is still set.
            CmCallContext.Current.Clean();
        }

        CmCallContext mCallContext;
    }
}
