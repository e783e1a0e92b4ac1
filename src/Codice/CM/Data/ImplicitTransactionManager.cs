/*
 * Keeps one implicit database transaction per database name inside a TransactionArea stored in a
 * ThreadStorage slot, and lends its connection and commands to data-layer calls. BeginTransaction
 * opens a transaction on a connection and records it in the area. While it is open, GetConnection
 * and CreateCommand hand out that connection and commands bound to it, and ReleaseCommand keeps
 * returned commands for reuse. Commit or Rollback then finishes every open transaction in the
 * area, disposes the kept commands, and force-closes and releases each connection. The static
 * counters tally transactions begun, committed and rolled back across all instances.
 */
using System;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    /// <summary>
    /// This class manages all logic for assigning implicit transactions
    /// </summary>
    internal class ImplicitTransactionManager
    {
        /////////////////////////////////////////////////////////////////////
        // Constructors
        //

        #region Constructors

        internal ImplicitTransactionManager(
            DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        #endregion

        /////////////////////////////////////////////////////////////////////
        // Public methods
        //

        public CmConnection GetConnection(
            string databaseName)
        {
            // Returns the connection only when the slot holds an area, that area has data for
            // databaseName, and the data still has an open transaction; otherwise it returns null.
            TransactionArea area =
                (TransactionArea)ThreadStorage.Get().GetDataSlot(
                IMPLICIT_TRANSACTION_AREA);

            if (area == null)
                return null;

            TransactionData transactionData = area.FindDatabase(databaseName);

            if (transactionData == null)
                return null;

            if (transactionData.Transaction == null)
                return null;

            return transactionData.CmConnection;
        }

        #region Comora Commands Management

        /// <summary>
        /// Returns null unless an implicit transaction is open for conn's database. Otherwise it
        /// reuses a cached command of that type from the transaction data, or builds a new one on
        /// conn.
        /// </summary>
        internal CmCommand CreateCommand(
            CmConnection conn,
            EnumCommandType commandType)
        {
            TransactionArea area = GetTransactionArea();

            if (area == null)
                return null;

            TransactionData transactionData = area.FindDatabase(conn.DatabaseName);

            if (transactionData == null)
                return null;

            if (transactionData.Transaction == null)
                return null;

            CmCommand cmd = transactionData.GetCommand(commandType);

            if (cmd != null)
                SetTransactionArea(area);

            //create a new one
            if (cmd == null)
                cmd = mDataConn.BuildCommand(conn,commandType);

            // Every command returned, whether reused or new, is enlisted in the open transaction,
            // so its statements run inside it.
            cmd.Cmd.Transaction = transactionData.Transaction;

            return cmd;
        }

        /// <summary>
        /// Precondition: an area and transaction data for the connection's database must exist,
        /// which the asserts check. The command is kept in the transaction data instead of being
        /// freed, so CreateCommand can hand it out again; Commit and Rollback dispose it.
        /// </summary>
        internal void ReleaseCommand(
            CmConnection cmconn,
            CmCommand command)
        {
            TransactionArea area = GetTransactionArea();

            CmAssert.AssertIsNotNull(area);

            TransactionData transactionData = area.FindDatabase(cmconn.DatabaseName);

            CmAssert.AssertIsNotNull(transactionData);

            // A command already held is not added a second time.
            if (transactionData.Contains(command))
                return;

            transactionData.Add(command);

            SetTransactionArea(area);
        }

        #endregion

        #region Transaction Management

        /// <summary>
        /// Does nothing if a transaction is already open for this database name, so repeated calls
        /// share the first transaction. Data left with a null Transaction by an earlier Commit or
        /// Rollback is reused.
        /// </summary>
        public void BeginTransaction(CmConnection cmconn)
        {
            TransactionArea area = GetTransactionArea();

            if (area == null)
            {
                area = new TransactionArea();
            }

            TransactionData transactionData = area.FindDatabase(cmconn.DatabaseName);

            if (transactionData == null ||
                transactionData.Transaction == null)
            {
                if (transactionData == null)
                    transactionData = new TransactionData();

                transactionData.Transaction = mDataConn.BeginTransaction(cmconn);
                // From here the manager holds this connection: Commit or Rollback force-closes and
                // releases it.
                transactionData.CmConnection = cmconn;

                mLog.DebugFormat(
                    "Begin implicit transaction {0}",
                    cmconn.DatabaseName);

                // The counters are public static fields shared by every instance and thread, hence
                // the atomic increments.
                Interlocked.Increment(ref mCreatedTransactions);

                area.Set(cmconn.DatabaseName, transactionData);

                SetTransactionArea(area);
            }
        }

        /// <summary>
        /// Commits every open transaction of this thread. A failure on one database is logged and
        /// the loop moves on; the first failure is thrown once the loop ends. The finally still
        /// disposes commands, closes the connection and clears the data, so the counter also
        /// counts failed commits.
        /// </summary>
        public void Commit()
        {
            TransactionArea area = GetTransactionArea();
            Exception commitError = null;

            if (area == null)
                return;

            foreach (TransactionData transactionData in
                area.GetAllTransactionsData())
            {
                // Entries already finished by an earlier Commit or Rollback have a null
                // Transaction and are skipped.
                if (transactionData == null || 
                    transactionData.Transaction == null)
                    continue;

                CmConnection conn = transactionData.CmConnection;

                try
                {
                    mDataConn.CommitTransaction(conn, transactionData.Transaction);

                    mLog.DebugFormat(
                        "Commit implicit transaction {0}",
                        conn.DatabaseName);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error commiting implicit transaction {0}.",
                        ex.Message);
                    if (commitError == null)
                        commitError = ex;
                    // Leaving through continue still runs the finally, so a failed database is
                    // cleaned up like a committed one.
                    continue;
                }
                finally
                {
                    Interlocked.Increment(ref mCommittedTransactions);

                    transactionData.DisposeCommands();

                    mDataConn.ForceClose(conn);
                    mDataConn.ReleaseConnection(conn);

                    transactionData.Transaction = null;
                    transactionData.CmConnection = null;
                }
            }

            SetTransactionArea(area);

            if (commitError != null)
                throw commitError;
        }

        /// <summary>
        /// Unlike Commit, a failure on one database is only logged; nothing is thrown to the
        /// caller.
        /// </summary>
        public void Rollback()
        {
            TransactionArea area = GetTransactionArea();

            if (area == null)
                return;

            foreach (TransactionData transactionData in
                area.GetAllTransactionsData())
            {
                if (transactionData == null ||
                    transactionData.Transaction == null)
                    continue;

                CmConnection conn = transactionData.CmConnection;

                try
                {
                    mDataConn.RollbackTransaction(conn, transactionData.Transaction);

                    mLog.DebugFormat(
                        "Rollback implicit transaction {0}",
                        conn.DatabaseName);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error rolling back implicit transaction {0}",
                        ex.Message);
                    continue;
                }
                finally
                {
                    Interlocked.Increment(ref mRolledBackTransactions);

                    transactionData.DisposeCommands();

                    mDataConn.ForceClose(conn);
                    mDataConn.ReleaseConnection(conn);

                    transactionData.Transaction = null;
                    transactionData.CmConnection = null;
                }
            }

            SetTransactionArea(area);
        }

        #endregion

        /// <summary>
        /// Returns null until BeginTransaction has stored an area in the slot.
        /// </summary>
        TransactionArea GetTransactionArea()
        {
            return (TransactionArea)ThreadStorage.Get().GetDataSlot(
                IMPLICIT_TRANSACTION_AREA);
        }

        void SetTransactionArea(TransactionArea area)
        {
            ThreadStorage.Get().SetDataSlot(
                IMPLICIT_TRANSACTION_AREA,
                area);
        }

        static readonly ILog mLog = LogManager.GetLogger("Transaction");
        public static int mCreatedTransactions = 0;
        public static int mCommittedTransactions = 0;
        public static int mRolledBackTransactions = 0;

        /// <summary>
        /// Slot key shared by GetConnection, GetTransactionArea and SetTransactionArea.
        /// </summary>
        const string IMPLICIT_TRANSACTION_AREA = "SQLDATALAYER_IMPLICIT_TRANSACTION_AREA";

        DataConnection mDataConn;
    }
}
