/*
 * Adapts explicit transaction bookkeeping to ITransactionOperations. Only transactions registered
 * in ExplicitTransactions are committed or rolled back; other ids are ignored. A commit checks
 * free disk space, resolves the repository and organization, and passes the transacted files and
 * ACLs to TransactionCommitter with the current caches before finishing the transaction. A
 * rollback only finishes it. ResetCaches can swap the caches at any time, so each commit uses
 * whichever instances are current.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Transactions;
using Codice.LogWrapper;
using DatalayerFs.Caches;

namespace DatalayerFs
{
    internal class TransactionOperations : ITransactionOperations
    {
        public TransactionOperations(
            DatalayerFs.Transactions.ExplicitTransactions transactions,
            StorageFiles storageFiles,
            AclIdCache aclIdCache,
            AclCache aclCache,
            RevisionIndexCache revisionIndexCache,
            IGetOrganizationId getOrganizationId)
        {
            mTransactions = transactions;
            mStorageFiles = storageFiles;
            mRevisionIndexCache = revisionIndexCache;
            mAclIdCache = aclIdCache;
            mAclCache = aclCache;

            mGetOrganizationId = getOrganizationId;
        }

        void ITransactionOperations.Initialize()
        {
        }

        void ITransactionOperations.BeginTransaction(Guid trId)
        {
        }

        /// <summary>
        /// Order matters here. The disk check throws before anything is committed, and
        /// FinishTransaction runs only after Commit returns, so a throw from either step leaves the
        /// transaction registered.
        /// </summary>
        void ITransactionOperations.CommitTransaction(Guid trId)
        {
            if (!mTransactions.IsExplicitTransactionRegistered(trId))
                return;

            mLog.InfoFormat("going to commit transaction {0}", trId);
            int iStart = Environment.TickCount;

            mStorageFiles.EnsureMinDiskFreeSpace();

            RepId repId = mTransactions.GetTransactionRepId(trId);

            // The organization id is resolved through the provider on each commit rather than
            // stored.
            TransactionCommitter.Commit(
                Organizations.GetOrganizationId(mGetOrganizationId),
                repId,
                trId,
                mTransactions.Files,
                mStorageFiles,
                mAclIdCache,
                mAclCache,
                mTransactions.GetTransactedAcls(trId),
                mRevisionIndexCache);

            mTransactions.FinishTransaction(trId);

            mLog.InfoFormat("transaction {0} committed in {1} ms", trId, Environment.TickCount - iStart);
        }

        /// <summary>
        /// Nothing is passed to TransactionCommitter; finishing the registered transaction is the
        /// only step.
        /// </summary>
        void ITransactionOperations.RollbackTransaction(Guid trId)
        {
            if (!mTransactions.IsExplicitTransactionRegistered(trId))
                return;

            mLog.InfoFormat("going to rollback transaction {0}", trId);
            int iStart = Environment.TickCount;

            mTransactions.FinishTransaction(trId);

            mLog.InfoFormat("transaction {0} rolled-back in {1} ms", trId, Environment.TickCount - iStart);
        }

        void ITransactionOperations.Finish()
        {
        }

        /// <summary>
        /// Always false, so callers are never told that a transaction has already finished.
        /// </summary>
        bool ITransactionOperations.IsAlreadyFinishedTransaction(Guid trId)
        {
            return false;
        }

        List<Guid> ITransactionOperations.FindAbandonedTransactions()
        {
            return mTransactions.FindAbandonedTransactions();
        }

        List<Guid> ITransactionOperations.GetRunningTransactions()
        {
            return mTransactions.GetRunningTransactions();
        }

        List<Guid> ITransactionOperations.GetRunningTransactionsForRepository(
            uint orgId,
            RepId repId)
        {
            return mTransactions.GetRunningTransactionsForRepository(orgId, repId);
        }

        /// <summary>
        /// Implicit transactions get null instead of an updater. Explicit ones get an updater whose
        /// update does nothing.
        /// </summary>
        ITransactionUsageUpdater ITransactionOperations.CreateTransactionUsageUpdater(
            Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return null;

            return new TransactionUsageUpdater();
        }

        /// <summary>
        /// Each incomplete transaction is finished without being committed.
        /// </summary>
        internal void CleanIncompleteExplicitTransactions()
        {
            List<Guid> incompleteTransactions = mTransactions.GetIncompleteTransactions();

            foreach (Guid incompleteTr in incompleteTransactions)
            {
                mTransactions.FinishTransaction(incompleteTr);
            }
        }

        /// <summary>
        /// Implicit transactions are never recorded as pending to finish.
        /// </summary>
        internal void RegisterTransactionPendingToFinish(Guid trId)
        {
            if (TransactionManager.IsImplicitTransaction(trId))
                return;

            mTransactions.SetTransactionAsPendingToFinish(trId);
        }

        /// <summary>
        /// Replaces all three cache references that later commits will pass to
        /// TransactionCommitter.
        /// </summary>
        internal void ResetCaches(
            AclIdCache aclIdCache,
            AclCache aclCache,
            RevisionIndexCache revisionIndexCache)
        {
            mAclIdCache = aclIdCache;
            mAclCache = aclCache;
            mRevisionIndexCache = revisionIndexCache;
        }

        readonly DatalayerFs.Transactions.ExplicitTransactions mTransactions;
        readonly StorageFiles mStorageFiles;
        readonly IGetOrganizationId mGetOrganizationId;

        /// <summary>
        /// Volatile because ResetCaches may replace these while commits on other threads read them.
        /// </summary>
        volatile RevisionIndexCache mRevisionIndexCache;
        volatile AclIdCache mAclIdCache;
        volatile AclCache mAclCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }

    /// <summary>
    /// Returned for explicit transactions; its update method has an empty body.
    /// </summary>
    internal class TransactionUsageUpdater : ITransactionUsageUpdater
    {
        void ITransactionUsageUpdater.UpdateTransactionUsage()
        {
        }
    }
}
