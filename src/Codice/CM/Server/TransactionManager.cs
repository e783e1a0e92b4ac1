/*
 * Process-wide singleton that coordinates server transactions for the calling thread. An explicit
 * transaction gets a fresh Guid, stored in thread storage and in the call context. Implicit
 * transactions use a per-thread nesting count and touch the backend only at the outermost level.
 * Both kinds route backend work through TransactionComponent, which guards the registered
 * ITransactionOperations with a reader/writer lock, and both free their locks in LockManager and
 * clear thread state when they finish. In cloud mode, commit and rollback also handle cloud trees,
 * and a scheduled cleaner rolls back transactions that the backend reports as abandoned.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Server.Transactions;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Lock;
using Codice.CM.Data;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class TransactionManager
    {
        /// <summary>
        /// Creates the instance lazily under a lock. The abandoned-transaction cleaner is
        /// registered once, together with that first creation.
        /// </summary>
        public static TransactionManager Get()
        {
            lock (mInstanceLock)
            {
                if (mInstance == null)
                {
                    mInstance = new TransactionManager();
                    AbandonedTransactionCleaner cleaner =
                        new AbandonedTransactionCleaner(mInstance);
                    cleaner.Register();
                }

                return mInstance;
            }
        }

        public Guid GetCurrentTransaction()
        {
            return TransactionStatus.GetCurrent();
        }

        public void SaveCurrentTransaction(Guid trId)
        {
            // Does nothing while the thread's implicit nesting count is not zero.
            if (TransactionControl.GetUsageCount() != 0)
                return;

            TransactionStatus.Save(trId);
        }

        public ExplicitTransaction Explicit { get { return mExplicit; } }
        public ImplicitTransaction Implicit { get { return mImplicit; } }
        public ObjectLocker Locker { get { return mObjectLocker; } }

        public void Shutdown()
        {
            // Resets only the calling thread's implicit count, since that count lives in thread
            // storage, then finishes the backend and frees all locks.
            TransactionControl.ResetUsageCount();
            mTransactionComponent.Finish();
            mLockManager.FreeLocks();
        }

        public void RegisterTransactionComponent(ITransactionOperations comp)
        {
            mTransactionComponent.Register(comp);
        }

        public void SetRepositoryLockCacheBuilder(
            IRepositoryLockStorageBuilder repLockCacheBuilder)
        {
            mLockManager.SetRepositoryCacheBuilder(repLockCacheBuilder);
        }

        bool IsImplicitTransaction()
        {
            return IsImplicitTransaction(GetCurrentTransaction());
        }

        public static bool IsImplicitTransaction(Guid trId)
        {
            // An id is implicit exactly when it equals Guid.Empty.
            return trId.Equals(Guid.Empty);
        }

        public void CleanUpTransactedDataForInternalThread()
        {
            TransactionStatus.Clean();
        }

        public bool IsAlreadyFinishedTransaction(Guid trId)
        {
            return mTransactionComponent.IsAlreadyFinishedTransaction(trId);
        }

        public void CheckValidTransaction(Guid trId)
        {
            // Logs and throws the FinishedTransactionErrorBuilder error when the backend reports
            // the id as already finished.
            if (!IsAlreadyFinishedTransaction(trId))
                return;

            mLog.ErrorFormat(
                "Trying to use a previously finished transaction {0}",
                trId);

            throw FinishedTransactionErrorBuilder.BuildError(trId);
        }

        void DoRollbackExplicitTransaction(Guid trId)
        {
            // Cloud trees are rolled back first, with errors only logged, then the backend. The
            // id's locks are freed even if the backend rollback throws.
            try
            {
                if (ServerConf.Get().IsCloud1())
                    TransactionalCloudTrees.Rollback(trId);

                mTransactionComponent.RollbackTransaction(trId);
            }
            finally
            {
                mLockManager.FreeLocks(trId);
            }
        }

        /// <summary>
        /// Holds the thread's current transaction id in a ThreadStorage slot. An empty slot reads
        /// as Constants.NO_TRANSACTION.
        /// </summary>
        static class TransactionStatus
        {
            const string CURRENT_TRANSACTION_AREA = "CURRENT_TRANSACTION_AREA";

            internal static void Clean()
            {
                ThreadStorage.Get().CleanDataSlot(CURRENT_TRANSACTION_AREA);
            }

            internal static void Save(Guid trId)
            {
                ThreadStorage.Get().SetDataSlot(CURRENT_TRANSACTION_AREA, trId);
            }

            internal static Guid GetCurrent()
            {
                object trId = ThreadStorage.Get().GetDataSlot(CURRENT_TRANSACTION_AREA);
                if (trId == null)
                    return Constants.NO_TRANSACTION;

                return (Guid)trId;
            }
        }

        class AbandonedTransactionCleaner : IScheduledActivity
        {
            internal AbandonedTransactionCleaner(TransactionManager instance)
            {
                mTransactionManager = instance;
            }

            internal void Register()
            {
                // Execute then runs at the cleanup frequency that ActivityFrequencies gives.
                ActivityScheduler.Get().RegisterActivity(
                    this,
                    ActivityFrequencies.GetCleanupFrequency(),
                    "Transaction manager");
            }

            void IScheduledActivity.Execute()
            {
                List<Guid> transactionList = mTransactionManager.mTransactionComponent.FindAbandonedTransactions();
                // Each abandoned id is rolled back on its own. A failure is logged and the loop
                // moves on, so one failing transaction does not block cleanup of the rest.
                foreach (Guid trId in transactionList)
                {
                    try
                    {
                        mTransactionManager.DoRollbackExplicitTransaction(trId);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat("Abandoned transaction {0} cannot be cleaned. Error: {1}", trId, ex.Message);
                    }
                }
            }

            TransactionManager mTransactionManager;
        }

        /// <summary>
        /// Create binds a new id to the thread. Commit and Rollback act on the given id, or on the
        /// current one, and always clear the thread's transaction state afterwards.
        /// </summary>
        public class ExplicitTransaction
        {
            public Guid Create()
            {
                Guid trId = IdTransaction.GetId();

                // A new Guid is still checked against the backend's finished transactions before
                // it is used.
                mTransactionManager.CheckValidTransaction(trId);

                CmCallContext.Current.SetCurrentTransaction(trId);
                // The id must be saved before Log4NetThreadContext.Init, which reads it back from
                // thread storage for the TransactionID property.
                TransactionStatus.Save(trId);

                Log4NetThreadContext.Init();

                mTransactionManager.mTransactionComponent.BeginTransaction(trId);

                return trId;
            }

            public void Commit()
            {
                Commit(mTransactionManager.GetCurrentTransaction());
            }

            public void Commit(Guid trId)
            {
                // Refuses the implicit id (Guid.Empty) and any id the backend already finished.
                CmAssert.AssertFalse(IsImplicitTransaction(trId));
                mTransactionManager.CheckValidTransaction(trId);

                try
                {
                    // Outside cloud mode only the backend commits; the outer finally still frees
                    // locks and clears state.
                    if (!ServerConf.Get().IsCloud1())
                    {
                        mTransactionManager.mTransactionComponent.CommitTransaction(trId);
                        return;
                    }

                    // In cloud mode, mCloudTrLock serializes commit and rollback of the same id
                    // across threads. Cloud trees are committed before the backend. If that fails,
                    // TransactionalCloudTrees.Commit has already rolled back the trees and the
                    // backend before rethrowing.
                    mCloudTrLock.AcquireLock(trId);
                    try
                    {
                        TransactionalCloudTrees.Commit(trId, mTransactionManager);
                        mTransactionManager.mTransactionComponent.CommitTransaction(trId);
                    }
                    finally
                    {
                        mCloudTrLock.ReleaseLock(trId);
                    }
                }
                finally
                {
                    // Runs whether or not the commit succeeded: the id's locks are freed, and the
                    // call context's transaction data, the thread slot and the log properties are
                    // cleared.
                    mTransactionManager.mLockManager.FreeLocks(trId);
                    CmCallContext.Current.CleanTransactionData();
                    TransactionStatus.Clean();
                    Log4NetThreadContext.Clean();
                }
            }

            public void Rollback()
            {
                Rollback(mTransactionManager.GetCurrentTransaction());
            }

            /// <summary>
            /// Unlike Commit, this has no FreeLocks call in its finally;
            /// DoRollbackExplicitTransaction frees the id's locks.
            /// </summary>
            public void Rollback(Guid trId)
            {
                CmAssert.AssertFalse(IsImplicitTransaction(trId));
                mTransactionManager.CheckValidTransaction(trId);

                try
                {
                    if (!ServerConf.Get().IsCloud1())
                    {
                        mTransactionManager.DoRollbackExplicitTransaction(trId);
                        return;
                    }

                    mCloudTrLock.AcquireLock(trId);
                    try
                    {
                        TransactionalCloudTrees.Rollback(trId);
                        mTransactionManager.DoRollbackExplicitTransaction(trId);
                    }
                    finally
                    {
                        mCloudTrLock.ReleaseLock(trId);
                    }
                }
                finally
                {
                    TransactionStatus.Clean();
                    CmCallContext.Current.CleanTransactionData();
                    Log4NetThreadContext.Clean();
                }
            }

            public List<Guid> GetRunningTransactions()
            {
                return mTransactionManager.mTransactionComponent.GetRunningTransactions();
            }

            public List<Guid> GetRunningTransactions(uint orgId, RepId repId)
            {
                return mTransactionManager.mTransactionComponent.GetRunningTransactionsForRepository(
                    orgId, repId);
            }

            static class IdTransaction
            {
                public static Guid GetId()
                {
                    return Guid.NewGuid();
                }
            }

            /// <summary>
            /// A single lock object shared by every explicit commit and rollback on this manager.
            /// </summary>
            readonly CloudTransactionLock mCloudTrLock = new CloudTransactionLock();

            TransactionManager mTransactionManager;

            internal ExplicitTransaction(TransactionManager manager)
            {
                mTransactionManager = manager;
            }
        }

        /// <summary>
        /// A nestable, thread-bound transaction under the fixed id Constants.IMPLICIT_TRANSACTION.
        /// Create raises the thread's usage count and Commit lowers it. The backend is begun on the
        /// first Create and committed when the count returns to zero, and in both cases only while
        /// the thread's current id is Guid.Empty.
        /// </summary>
        public class ImplicitTransaction
        {
            public void Create()
            {
                int usageCount = TransactionControl.IncAndGetUsageCount();
                Log4NetThreadContext.Init();

                // Example: nested Create calls give counts 1 and 2, and only the first begins the
                // backend. While another id is current, nothing is begun, but the count still
                // rises.
                if (!mTransactionManager.IsImplicitTransaction() || usageCount > 1)
                    return;

                mTransactionManager.mTransactionComponent.BeginTransaction(
                    Constants.IMPLICIT_TRANSACTION);
            }

            public void Commit()
            {
                int usageCount = TransactionControl.DecAndGetUsageCount();

                // A negative count means Commit ran without a matching Create, for example after
                // Rollback reset the count. Only the count and the thread state are cleared.
                if (usageCount < 0)
                {
                    TransactionControl.ResetUsageCount();
                    TransactionStatus.Clean();
                    Log4NetThreadContext.Clean();
                    return;
                }

                // A count above zero means an outer Create is still open. Example: a drop from 2
                // to 1 returns here, and a drop from 1 to 0 goes on to commit.
                if (usageCount != 0)
                    return;

                if (mTransactionManager.IsImplicitTransaction())
                {
                    mLog.Debug("Commiting implicit transaction");

                    try
                    {
                        // Cloud trees are committed only when an organization is set. The backend
                        // commit follows, and the implicit id's locks are freed either way.
                        if (ServerConf.Get().IsCloud1() &&
                            !string.IsNullOrEmpty(OrganizationContext.GetCurrentOrganization()))
                        {
                            TransactionalCloudTrees.Commit(
                                Constants.IMPLICIT_TRANSACTION, mTransactionManager);
                        }

                        mTransactionManager.mTransactionComponent.CommitTransaction(
                            Constants.IMPLICIT_TRANSACTION);
                    }
                    finally
                    {
                        mTransactionManager.mLockManager.FreeLocks(
                            Constants.IMPLICIT_TRANSACTION);
                    }

                    CmCallContext.Current.CleanTransactionData();
                }

                TransactionStatus.Clean();
                Log4NetThreadContext.Clean();
            }

            public void Rollback()
            {
                // Rolls back every nesting level at once. Later Commits then see a negative count
                // and only reset the count and clear thread state.
                TransactionControl.ResetUsageCount();

                if (mTransactionManager.IsImplicitTransaction())
                {
                    try
                    {
                        // Cloud tree errors are only logged, so the backend rollback still runs.
                        // Locks are freed even if the backend throws.
                        if (ServerConf.Get().IsCloud1())
                            TransactionalCloudTrees.Rollback(Constants.IMPLICIT_TRANSACTION);
                        mTransactionManager.mTransactionComponent.RollbackTransaction(
                            Constants.IMPLICIT_TRANSACTION);
                    }
                    finally
                    {
                        mTransactionManager.mLockManager.FreeLocks(
                            Constants.IMPLICIT_TRANSACTION);
                    }

                    CmCallContext.Current.CleanTransactionData();
                }

                TransactionStatus.Clean();
                Log4NetThreadContext.Clean();
            }

            TransactionManager mTransactionManager;

            internal ImplicitTransaction(TransactionManager manager)
            {
                mTransactionManager = manager;
            }
        }

        /// <summary>
        /// Requests locks in LockManager for the thread's current transaction. Each lock is keyed
        /// by a string built from the repository and the object id, so equal strings refer to the
        /// same lock. bExclusive is passed straight to LockManager.
        /// </summary>
        public class ObjectLocker
        {
            public void LockChangeset(
                RepId repId, long changesetId, bool bExclusive)
            {
                string changesetData = string.Format("RepId:{0} ChangesetId:{1}",
                    repId, changesetId);

                mTransactionManager.mLockManager.Lock(
                    mTransactionManager.GetCurrentTransaction(),
                    repId, new string[] { changesetData }, bExclusive);
            }

            public void LockBranch(
                RepId repId, long branchId, bool bExclusive)
            {
                string branchData = string.Format("RepId:{0} BranchId:{1}",
                    repId, branchId);

                mTransactionManager.mLockManager.Lock(
                    mTransactionManager.GetCurrentTransaction(),
                    repId, new string[] { branchData }, bExclusive);
            }

            public void LockChangesetsInReplication(RepId repId, IList csets)
            {
                // A null or empty list locks nothing. Otherwise every changeset is locked
                // exclusively in a single LockManager call.
                if (csets == null || csets.Count == 0)
                    return;

                LockExclusive(BuildChangesetsInReplicationDatas(repId, csets), repId);
            }

            void LockExclusive(string[] datasToLock, RepId repId)
            {
                mTransactionManager.mLockManager.Lock(mTransactionManager.GetCurrentTransaction(),
                    repId, datasToLock, true);
            }

            static string[] BuildChangesetsInReplicationDatas(
                RepId repId,
                IList csets)
            {
                // Every element must be a ChangesetInfo, or the cast throws. These keys use the
                // changeset GUID with a CsetInReplica tag, so they never collide with
                // LockChangeset keys.
                string[] changesetGuidsToLock = new string[csets.Count];

                for (int i = 0; i < csets.Count; i++)
                {
                    changesetGuidsToLock[i] = string.Format("RepId:{0} CsetInReplica:{1}",
                        repId, ((ChangesetInfo)csets[i]).GUID);
                }

                return changesetGuidsToLock;
            }

            TransactionManager mTransactionManager;

            internal ObjectLocker(TransactionManager transactionManager)
            {
                mTransactionManager = transactionManager;
            }
        }

        static class TransactionalCloudTrees
        {
            /// <summary>
            /// A missing organization counts as a failure. On any failure this rolls back the cloud
            /// trees and the backend, frees the id's locks and rethrows the original exception,
            /// unless the backend rollback itself throws first.
            /// </summary>
            internal static void Commit(Guid trId, TransactionManager transactionManager)
            {
                try
                {
                    string organizationName = OrganizationContext.GetCurrentOrganization();
                    if (string.IsNullOrEmpty(organizationName))
                        throw new Common.CmException("MISSING_ORGANIZATION");

                    CloudTreeOperations.CommitTransaction(
                        trId,
                        transactionManager.mTransactionComponent.CreateTransactionUsageUpdater(trId));
                }
                catch (System.Exception ex)
                {
                    mAzureLog.Error("The cloud trees couldn't be committed. Error:" + ex.Message);
                    mAzureLog.Debug("StackTrace:" + Environment.TickCount.ToString() + ex.StackTrace);
                    Rollback(trId);
                    try
                    {
                        transactionManager.mTransactionComponent.RollbackTransaction(trId);
                    }
                    finally
                    {
                        transactionManager.mLockManager.FreeLocks(trId);
                    }
                    throw;
                }
            }

            /// <summary>
            /// Errors are logged and swallowed, so a failed cloud rollback never stops the backend
            /// rollback that callers run next.
            /// </summary>
            internal static void Rollback(Guid trId)
            {
                try
                {
                    CloudTreeOperations.RollbackTransaction(trId);
                }
                catch (System.Exception ex)
                {
                    mAzureLog.Error("The cloud trees couldn't be deleted. Error:" + ex.Message);
                    mAzureLog.Debug("StackTrace:" + Environment.TickCount.ToString() + ex.StackTrace);
                }
            }

            static readonly ILog mAzureLog = LogManager.GetLogger("Azure");
        }

        /// <summary>
        /// Wraps the registered ITransactionOperations. Register and Finish take the writer lock
        /// and every other call takes the reader lock, so replacing or finishing the component
        /// waits for calls in flight. A timeout of -1 waits indefinitely. The field stays null
        /// until Register is called.
        /// </summary>
        class TransactionComponent
        {
            internal void Finish()
            {
                mRWLock.AcquireWriterLock(-1);
                try
                {
                    mTransactionComponent.Finish();
                }
                finally
                {
                    mRWLock.ReleaseWriterLock();
                }
            }

            internal void Register(ITransactionOperations comp)
            {
                mRWLock.AcquireWriterLock(-1);
                try
                {
                    mTransactionComponent = comp;
                }
                finally
                {
                    mRWLock.ReleaseWriterLock();
                }
            }

            internal void BeginTransaction(Guid TransactionId)
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    mTransactionComponent.BeginTransaction(TransactionId);
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            internal void CommitTransaction(Guid TransactionId)
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    mTransactionComponent.CommitTransaction(TransactionId);
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            internal void RollbackTransaction(Guid TransactionId)
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    mTransactionComponent.RollbackTransaction(TransactionId);
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            internal bool IsAlreadyFinishedTransaction(Guid trId)
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    return mTransactionComponent.IsAlreadyFinishedTransaction(trId);
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            internal List<Guid> FindAbandonedTransactions()
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    return mTransactionComponent.FindAbandonedTransactions();
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            internal List<Guid> GetRunningTransactions()
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    return mTransactionComponent.GetRunningTransactions();
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            internal List<Guid> GetRunningTransactionsForRepository(uint orgId, RepId repId)
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    return mTransactionComponent.GetRunningTransactionsForRepository(
                        orgId, repId);
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            internal ITransactionUsageUpdater CreateTransactionUsageUpdater(Guid trId)
            {
                mRWLock.AcquireReaderLock(-1);
                try
                {
                    return mTransactionComponent.CreateTransactionUsageUpdater(trId);
                }
                finally
                {
                    mRWLock.ReleaseReaderLock();
                }
            }

            System.Threading.ReaderWriterLock mRWLock = new System.Threading.ReaderWriterLock();
            ITransactionOperations mTransactionComponent;
        }

        /// <summary>
        /// Keeps the thread's implicit nesting count in a ThreadStorage slot. Get returns a new
        /// zero-count object when the slot is empty, and every change is written back with Set, so
        /// the slot holds the count from the first change on.
        /// </summary>
        static class TransactionControl
        {
            const string TRANSACTION_CONTROL = "TRANSACTION_CONTROL";

            public static void ResetUsageCount()
            {
                Data data = Get();
                data.mUsageCount = 0;
                Set(data);
            }

            public static int DecAndGetUsageCount()
            {
                Data data = Get();
                data.mUsageCount--;
                Set(data);
                return data.mUsageCount;
            }

            public static int IncAndGetUsageCount()
            {
                Data data = Get();
                data.mUsageCount++;
                Set(data);
                return data.mUsageCount;
            }

            public static int GetUsageCount()
            {
                Data data = Get();
                return data.mUsageCount;
            }

            class Data
            {
                public int mUsageCount = 0;
            }

            static Data Get()
            {
                Data data =
                    (Data)ThreadStorage.Get().GetDataSlot(TRANSACTION_CONTROL);

                if (data == null)
                    data = new Data();

                return data;
            }

            static void Set(Data data)
            {
                ThreadStorage.Get().SetDataSlot(TRANSACTION_CONTROL, data);
            }
        }

        TransactionManager()
        {
            // Every component keeps a back-reference to this manager to reach its LockManager, its
            // backend and the current-transaction lookup.
            mObjectLocker = new ObjectLocker(this);
            mImplicit = new ImplicitTransaction(this);
            mExplicit = new ExplicitTransaction(this);
            mTransactionComponent = new TransactionComponent();
        }

        readonly LockManager mLockManager = new LockManager();
        readonly TransactionComponent mTransactionComponent;
        readonly ObjectLocker mObjectLocker;
        readonly ExplicitTransaction mExplicit;
        readonly ImplicitTransaction mImplicit;

        static object mInstanceLock = new object();
        static TransactionManager mInstance = null;

        static readonly ILog mLog = LogManager.GetLogger("Transaction");
    }
}
