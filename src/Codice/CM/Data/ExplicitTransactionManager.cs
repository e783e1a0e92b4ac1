/*
 * Tracks explicit transactions by Guid, each of which can span several databases, and maps them to
 * one database transaction per database on the shared DataConnection. A caller begins the
 * transaction for a database, gets its connection or commands, and hands commands back through
 * ReleaseCommand for reuse. It ends with a commit or a rollback, which closes every connection and
 * marks the id finished. Per-transaction state lives in the TransactionArea supplied by the cache,
 * and each method that touches it locks that area first. The usage, connection-list and time-limit
 * methods reject the ids Guid.Empty and Constants.NO_TRANSACTION.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data.Transactions;
using Codice.CM.Server.Transactions;
using Codice.LogWrapper;

namespace Codice.CM.Data {
  internal class ExplicitTransactionManager {

    internal DataConnection DataConnection {
      get { return mDataConnection; }
    }

    internal ExplicitTransactionManager(DataConnection dataConn) {
      mDataConnection = dataConn;
      mTransactions = new ExplicitTransactionCache();
      // InitializeOldFinishedCleaner is called once, when the cache is created.
      mTransactions.InitializeOldFinishedCleaner();
    }

    public Guid CreateExplicitTransaction(Guid trId) {
      ExplicitTransaction newTransaction = mTransactions.CreateExplicitTransaction(trId);

      // If the cache hands back a transaction that is not available, the id is treated as
      // previously finished. The call then throws instead of returning the id.
      if (newTransaction.IsAvalilable()) {
        return newTransaction.Id;
      }

      mLog.ErrorFormat("Trying to create a previously finished transaction {0}", trId);
      throw FinishedTransactionErrorBuilder.BuildError(trId);
    }

    public CmConnection GetConnection(string databaseName, Guid trId) {
      // Passes TransactionNotFoundAction.Create. ReleaseCommand, commit and rollback pass Fail
      // instead.
      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.Create);

      TransactionArea transactionArea = transaction.GetTransactionArea();
      // Locking the transaction's area serializes every call on the same transaction, so a commit
      // cannot interleave with a command being created on it. Different transactions lock
      // different areas.
      lock (transactionArea) {
        if (!transaction.IsAvalilable()) {
          mLog.ErrorFormat("Trying to use a not valid transaction {0} ({1})",
                                                trId, transaction.Status);
          throw FinishedTransactionErrorBuilder.BuildError(trId);
        }

        TransactionData transactionData = transactionArea.FindDatabase(databaseName);
        // Null means BeginTransaction has not opened a transaction for this database under this
        // id. The caller gets null instead of an exception.
        if (transactionData == null || transactionData.Transaction == null) {
          mLog.DebugFormat("No active connection found for {0}", trId);
          return null;
        }

        return transactionData.CmConnection;
      }
    }

    public CmCommand CreateCommand(
        CmConnection cmconn, EnumCommandType commandType, Guid trId) {
      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.Create);

      TransactionArea transactionArea = transaction.GetTransactionArea();
      lock (transactionArea) {
        if (!transaction.IsAvalilable()) {
          mLog.ErrorFormat("Trying to use a not valid transaction {0} ({1})",
                                                  trId, transaction.Status);
          throw FinishedTransactionErrorBuilder.BuildError(trId);
        }

        TransactionData transactionData = transactionArea.FindDatabase(
            cmconn.DatabaseName);

        if (transactionData == null) {
          return null;
        }

        if (transactionData.Transaction == null) {
          return null;
        }

        // Reuses a command kept by ReleaseCommand. A new command is built on cmconn only when none
        // is kept.
        CmCommand ret = transactionData.GetCommand(commandType);
        if (ret == null) {
          ret = mDataConnection.BuildCommand(cmconn, commandType);
        }

        // A reused or new command may be bound to no transaction or to another one, so it is
        // rebound to this database's transaction before it is returned.
        if (ret.Cmd.Transaction == null
            || !ret.Cmd.Transaction.Equals(transactionData.Transaction)) {
          ret.Cmd.Transaction = transactionData.Transaction;
        }

        return ret;
      }
    }

    public void ReleaseCommand(
        CmConnection cmconn, CmCommand command, Guid trId) {
      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.Fail);

      TransactionArea transactionArea = transaction.GetTransactionArea();
      lock (transactionArea) {
        // Unlike the other paths, a transaction that is not available only logs a warning here, so
        // releasing a command after commit or rollback does not throw.
        if (!transaction.IsAvalilable()) {
          mLog.WarnFormat("Trying to release a command from a not available transaction {0} ({1}).",
                                             trId, transaction.Status);
          return;
        }

        TransactionData transactionData = transactionArea.FindDatabase(
            cmconn.DatabaseName);

        // The database must already have been registered by BeginTransaction under this id.
        CmAssert.AssertIsNotNull(transactionData);

        // The Contains check keeps each command only once in the pool.
        if (!transactionData.Contains(command)) {
          transactionData.Add(command);
        }
      }
    }

    public void BeginTransaction(CmConnection cmconn, Guid trId) {
      ExplicitTransaction transaction = mTransactions.GetTransaction(trId,
          TransactionNotFoundAction.Create);

      TransactionArea transactionArea = transaction.GetTransactionArea();
      lock (transactionArea) {
        if (!transaction.IsAvalilable()) {
          mLog.ErrorFormat("Trying to use a not valid transaction {0} ({1})",
                                                   trId, transaction.Status);
          throw FinishedTransactionErrorBuilder.BuildError(trId);
        }

        TransactionData transactionData = transactionArea.FindDatabase(
            cmconn.DatabaseName);
        // A new TransactionData is stored through Set only after its database transaction has
        // started.
        if (transactionData == null) {
          transactionData = new TransactionData();
        }

        // A second BeginTransaction for the same database under one id keeps the first database
        // transaction and returns without doing anything.
        if (transactionData.Transaction != null) {
          return;
        }

        transactionData.Transaction = mDataConnection.BeginTransaction(cmconn);
        transactionData.CmConnection = cmconn;
        mLog.DebugFormat("Begin explicit transaction {0} {1}",
                             trId, cmconn.DatabaseName);
        transactionArea.Set(cmconn.DatabaseName, transactionData);
      }
    }

    /// <summary>
    /// Commits each database in turn. A failure in one is logged, the others are still committed
    /// and the whole transaction is marked finished, and then the first failure is thrown.
    /// </summary>
    public void CommitExplicitTransaction(Guid trId) {
      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.Fail);

      TransactionArea transactionArea = transaction.GetTransactionArea();
      Exception commitError = null;
      lock (transactionArea) {
        if (!transaction.IsAvalilable()) {
          mLog.ErrorFormat("Trying to commit a not valid transaction {0} ({1})",
                                               trId, transaction.Status);
          throw FinishedTransactionErrorBuilder.BuildError(trId);
        }

        // Entries without a started transaction are skipped.
        foreach (TransactionData transactionData in
                 transactionArea.GetAllTransactionsData()) {
          if (transactionData == null || transactionData.Transaction == null) {
            continue;
          }

          CmConnection cmconn = transactionData.CmConnection;
          try {
            mDataConnection.CommitTransaction(cmconn, transactionData.Transaction);
            mLog.DebugFormat("CommitExplicitTransaction {0}. {1}", trId, cmconn.DatabaseName);
          } catch (Exception e) {
            mLog.ErrorFormat("Error commiting explicit transaction {0}. {1}",
                                     trId.ToString(), e.Message);
            // Only the first failure is kept and thrown once all databases are handled.
            if (commitError == null)
              commitError = e;
          } finally {
            // This cleanup runs whether or not the commit succeeded. It disposes the pooled
            // commands, closes and releases the connection, and empties the entry.
            transactionData.DisposeCommands();

            if (cmconn != null) {
              mDataConnection.ForceClose(cmconn);
            }

            mDataConnection.ReleaseConnection(cmconn);
            transactionData.Transaction = null;
            transactionData.CmConnection = null;
          }
        }

        // Clear and SetAsFinished run even after a failed commit, so the id stays finished. The
        // kept error is thrown only afterwards, outside the lock.
        transactionArea.Clear();
        transaction.SetAsFinished();
      }

      if (commitError != null)
        throw commitError;

      // Reached only when no database commit threw.
      mLog.InfoFormat("Commit transaction {0}. Transaction time {1} ms",
                          transaction.Id, transaction.GetTotalTransactionTime());
    }

    public void RollbackExplicitTransaction(Guid trId) {
      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.Fail);

      RollbackTransaction(transaction);
    }

    public void CleanAllRunningTransactions() {
      IList<ExplicitTransaction> transactions =
          mTransactions.GetAllRunningTransactions();

      foreach (ExplicitTransaction transaction in transactions) {
        // Rolls back each transaction that the cache reports as running.
        RollbackTransaction(transaction);
      }
    }

    internal void UpdateTransactionUsage(Guid trId) {
      // Returns silently for the sentinel ids. The None action returns null for an unknown id, and
      // that case also returns quietly.
      if (!IsValidTransaction(trId))
        return;

      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.None);

      if (transaction == null)
        return;

      transaction.UpdateAccess();
    }

    internal List<CmConnection> GetTransactionConnections(Guid trId) {
      // Returns null for an invalid, unknown or unavailable id. An empty list means the
      // transaction exists but no database has a started transaction.
      if (!IsValidTransaction(trId))
        return null;

      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.None);

      if (transaction == null)
        return null;

      TransactionArea transactionArea = transaction.GetTransactionArea();
      lock (transactionArea) {
        if (!transaction.IsAvalilable()) {
          return null;
        }

        List<CmConnection> connections = new List<CmConnection>();
        foreach (TransactionData transactionData in
                 transactionArea.GetAllTransactionsData()) {
          if (transactionData != null
            && transactionData.Transaction != null
            && transactionData.CmConnection != null) {
            connections.Add(transactionData.CmConnection);
          }
        }

        return connections;
      }
    }

    /// <summary>
    /// Returns -1 for a sentinel id. Otherwise it returns the result of UpdateTimeLimit.
    /// </summary>
    internal int SetTransactionTimeLimit(Guid trId, int limit) {
      return SetTransactionTimeLimit(trId, limit,
          TransactionNotFoundAction.Create);
    }

    /// <summary>
    /// Differs from SetTransactionTimeLimit only by passing CreateEvenIfExpired as the not-found
    /// action.
    /// </summary>
    internal int EnsureSetTransactionTimeLimit(Guid trId, int limit) {
      return SetTransactionTimeLimit(trId, limit,
          TransactionNotFoundAction.CreateEvenIfExpired);
    }

    internal int GetTransactionTimeLimit(Guid trId) {
      if (!IsValidTransaction(trId))
        return -1;

      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.None);

      if (transaction == null)
        return -1;

      return transaction.GetTimeLimit();
    }

    internal int GetTotalTransactionTime(Guid trId) {
      if (!IsValidTransaction(trId))
        return -1;

      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, TransactionNotFoundAction.None);

      if (transaction == null)
        return -1;

      // The total is read before the availability check, but a transaction that is not available
      // still yields -1 instead of its time.
      int ret = transaction.GetTotalTransactionTime();
      if (!transaction.IsAvalilable())
        return -1;

      return ret;
    }

    int SetTransactionTimeLimit(
        Guid trId,
        int limit,
        TransactionNotFoundAction notFoundAction) {
      if (!IsValidTransaction(trId))
        return -1;

      ExplicitTransaction transaction = mTransactions.GetTransaction(
          trId, notFoundAction);

      if (transaction == null)
        return -1;

      return transaction.UpdateTimeLimit(limit);
    }

    void RollbackTransaction(ExplicitTransaction transaction) {
      TransactionArea transactionArea = transaction.GetTransactionArea();
      lock (transactionArea) {
        // Only IsAlreadyFinished stops a rollback here. The IsAvalilable check used by the other
        // methods is not applied.
        if (transaction.IsAlreadyFinished()) {
          mLog.WarnFormat("Trying to rollback a previously finished transaction {0}.", transaction.Id);
          return;
        }

        foreach (TransactionData transactionData in
                 transactionArea.GetAllTransactionsData()) {
          if (transactionData == null)
            continue;

          if (transactionData.Transaction == null)
            continue;

          transactionData.DisposeCommands();
          CmConnection cmconn = transactionData.CmConnection;
          try {
            mDataConnection.RollbackTransaction(cmconn, transactionData.Transaction);
            mLog.DebugFormat("Rollback transaction {0} {1}",
                  transaction.Id, cmconn.DatabaseName);
          } catch (Exception e) {
            // Rollback errors are logged and not rethrown, so the remaining databases are still
            // rolled back and the transaction is still marked finished.
            mLog.ErrorFormat("Error rolling back explicit transaction {0}. {1}",
                       transaction.Id, e.Message);
          } finally {
            transactionData.DisposeCommands();

            if (cmconn != null) {
              mDataConnection.ForceClose(cmconn);
            }

            mDataConnection.ReleaseConnection(cmconn);
            transactionData.Transaction = null;
            transactionData.CmConnection = null;
          }
        }

        transactionArea.Clear();
        transaction.SetAsFinished();
      }

      mLog.InfoFormat("Rollback transaction {0}. Transaction time {1} ms",
                        transaction.Id, transaction.GetTotalTransactionTime());
    }

    internal List<Guid> FindAbandonedTransactions() {
      return mTransactions.FindAbandonedTransactions();
    }

    internal bool IsAlreadyFinishedTransaction(Guid trId) {
      return mTransactions.IsAlreadyFinishedTransaction(trId);
    }

    internal List<Guid> GetRunningTransactions() {
      List<Guid> ret = new List<Guid>();
      IList<ExplicitTransaction> transactions = mTransactions.GetAllRunningTransactions();
      foreach (ExplicitTransaction transaction in transactions) {
        ret.Add(transaction.Id);
      }

      return ret;
    }

    /// <summary>
    /// Guid.Empty and Constants.NO_TRANSACTION are the two ids treated as "no explicit
    /// transaction".
    /// </summary>
    bool IsValidTransaction(Guid transactionId) {
      if (transactionId == Guid.Empty)
        return false;

      if (transactionId == Constants.NO_TRANSACTION)
        return false;

      return true;
    }

    readonly DataConnection mDataConnection;
    readonly ExplicitTransactionCache mTransactions;
    static readonly ILog mLog = LogManager.GetLogger("Transaction");
  }
}
