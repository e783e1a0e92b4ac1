/*
 * Manages transactions identified by Guid through initialize, begin, commit, rollback and finish.
 * It also answers queries for finished, abandoned and running transactions, with one query limited
 * to a given organization and repository.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    public interface ITransactionOperations
    {
        void Initialize();

        void BeginTransaction(Guid TransactionId);
        void CommitTransaction(Guid TransactionId);
        void RollbackTransaction(Guid TransactionId);
        void Finish();

        bool IsAlreadyFinishedTransaction(Guid trId);
        List<Guid> FindAbandonedTransactions();
        List<Guid> GetRunningTransactions();
        List<Guid> GetRunningTransactionsForRepository(UInt32 orgId, RepId repId);

        /// <summary>
        /// Returns the updater type that ICloudTreeOperations.CommitTransaction expects.
        /// </summary>
        ITransactionUsageUpdater CreateTransactionUsageUpdater(Guid trId);
    }
}
