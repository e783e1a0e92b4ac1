/*
 * Runs a delegate inside a transaction, creating an implicit one only when the call context has
 * none.
 */
using System;
using System.Security.Principal;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.GitRepo.Data
{
    internal static class ExecuteTransactedCall
    {

        internal static T Execute<T>(Func<T> operation)
        {

            Guid lastTransaction = CmCallContext.Current.GetCurrentTransaction();
            // An empty GUID means no transaction is active, so this call owns the implicit
            // transaction: it commits on success and rolls back on any exception, which is then
            // rethrown. When a transaction already exists, the operation just joins it, and commit
            // or rollback is left to its owner.
            bool isNewTransaction = lastTransaction == Guid.Empty;

            if (isNewTransaction)
            {
                TransactionManager.Get().SaveCurrentTransaction(lastTransaction);
                TransactionManager.Get().Implicit.Create();
            }

            try
            {
                T result = operation();

                if (isNewTransaction)
                    TransactionManager.Get().Implicit.Commit();

                return result;
            }
            catch
            {
                if (isNewTransaction)
                    TransactionManager.Get().Implicit.Rollback();

                throw;
            }
        }
    }
}
