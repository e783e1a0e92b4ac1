/*
 * Runs SQL work either in the implicit transaction or in named explicit transactions.
 * SQLTransactionManager registers itself with the global TransactionManager and finds the current
 * transaction id, or uses a per-instance override. By that id it routes connections, commands and
 * transaction calls to the implicit or the explicit manager. TransactionData holds one database's
 * connection, transaction and reusable commands, and TransactionArea maps database names to them.
 * TransactionUsageUpdater refreshes a transaction's usage at most once every quarter of its time
 * limit.
 */
using System;
using System.Collections.Generic;

using System.Data;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Data
{
    /// <summary>
    /// Name/value pair for a SQL command parameter; the two properties read the same public fields.
    /// </summary>
    public class SqlParam
    {
        public SqlParam(string pName, object pValue)
        {
            mName = pName;
            mValue = pValue;
        }

        public string Name { get { return mName; } }    
        public object Value { get { return mValue;} }

        public string mName;
        public object mValue;
    }

    public class SQLTransactionManager : ITransactionOperations
    {
        internal SQLTransactionManager(DataConnection dataConn)
        {
            mExplicit = new ExplicitTransactionManager(dataConn);
            mImplicit = new ImplicitTransactionManager(dataConn);
            // Registers this instance so the shared TransactionManager can call its
            // ITransactionOperations members.
            TransactionManager.Get().RegisterTransactionComponent(this);
        }

        /////////////////////////////////////////////////////////////////
        // Implementation of ITransactionOperations
        /////////////////////////////////////////////////////////////////

        void ITransactionOperations.Initialize()
        {
            // Initialize class itself but no backend initialization is needed
            mbInitialized = true;
        }

        void ITransactionOperations.BeginTransaction(Guid TransactionId)
        {
            // The implicit transaction needs no setup here; only explicit ids are passed to the
            // explicit manager.
            if (TransactionId.Equals(Constants.IMPLICIT_TRANSACTION))
                return;

            mExplicit.CreateExplicitTransaction(TransactionId);
        }

        void ITransactionOperations.CommitTransaction(Guid TransactionId)
        {
            if (TransactionId.Equals(Constants.IMPLICIT_TRANSACTION))
            {
                // Committing the implicit id commits whatever the implicit manager has open.
                mImplicit.Commit();
                return;
            }

            mExplicit.CommitExplicitTransaction(TransactionId);
        }

        void ITransactionOperations.RollbackTransaction(Guid TransactionId)
        {
            // NO_TRANSACTION is ignored before the implicit and explicit cases are considered.
            if (TransactionId.Equals(Constants.NO_TRANSACTION))
                return;

            if (TransactionId.Equals(Constants.IMPLICIT_TRANSACTION))
            {
                mImplicit.Rollback();
                return;
            }

            mExplicit.RollbackExplicitTransaction(TransactionId);
        }

        bool ITransactionOperations.IsAlreadyFinishedTransaction(Guid trId)
        {
            // The implicit transaction is never reported as finished.
            if (trId.Equals(Constants.IMPLICIT_TRANSACTION))
                return false;

            return mExplicit.IsAlreadyFinishedTransaction(trId);
        }

        List<Guid> ITransactionOperations.FindAbandonedTransactions()
        {
            return mExplicit.FindAbandonedTransactions();
        }

        List<Guid> ITransactionOperations.GetRunningTransactions()
        {
            return mExplicit.GetRunningTransactions();
        }

        List<Guid> ITransactionOperations.GetRunningTransactionsForRepository(
            uint orgId, RepId repId)
        {
            throw new NotSupportedException(
                "GetRunningTransactionsForRepository cannot be called for Sql backends");
        }

        public void SetCurrentTransactionToSkipTransactionManager(Guid trId) 
        {
            // While this holds a non-empty id, every lookup in this class uses it instead of
            // asking TransactionManager. Setting Guid.Empty brings back the normal lookup.
            mCurrentTransactionToSkipTransactionManager = trId;
        }

        void ITransactionOperations.Finish()
        {
            // Finishing cleans up every running explicit transaction; mImplicit is not touched.
            mExplicit.CleanAllRunningTransactions();
        }

        ITransactionUsageUpdater ITransactionOperations.CreateTransactionUsageUpdater(Guid trId)
        {
            // The implicit transaction gets no updater, so callers receive null.
            if (trId.Equals(Constants.IMPLICIT_TRANSACTION))
                return null;

            return new TransactionUsageUpdater(mExplicit.DataConnection);
        }

        /////////////////////////////////////////////////////////////////

        public bool Initialized()
        {
            return mbInitialized;
        }

        public CmConnection GetConnection(string databaseName)
        {
            // The current id is checked with TransactionManager before a connection is chosen for
            // the database.
            Guid TransactionId = GetCurrentTransaction();
            TransactionManager.Get().CheckValidTransaction(TransactionId);

            if (TransactionId.Equals(Constants.IMPLICIT_TRANSACTION))
                return mImplicit.GetConnection(databaseName);

            return mExplicit.GetConnection(databaseName,TransactionId);
        }

        /////////////////////////////////////////////////////////////////
        // methods called from ConnectionPool
        /////////////////////////////////////////////////////////////////
        internal CmCommand CreateCommand(CmConnection cmconn,EnumCommandType commandType)
        {
            CmCommand command = null;
            // The same implicit/explicit split as in GetConnection decides which manager creates
            // the command. ReleaseCommand has to resolve the same transaction id so the command
            // goes back to that manager.
            Guid tr = GetCurrentTransaction();

            if (!tr.Equals(Constants.IMPLICIT_TRANSACTION))
            {
                command = mExplicit.CreateCommand(cmconn,commandType,tr);
            }
            else
            {
                command = mImplicit.CreateCommand(cmconn,commandType);
            }
            return command;
        }

        internal void ReleaseCommand(CmConnection cmconn,CmCommand command)
        {
            Guid TransactionId = GetCurrentTransaction();

            if (!TransactionId.Equals(Constants.IMPLICIT_TRANSACTION))
            {
                mExplicit.ReleaseCommand(cmconn,command,TransactionId);
                return;
            }

            mImplicit.ReleaseCommand(cmconn,command);
        }

        internal void BeginTransaction(CmConnection conn)
        {
            // This starts the database transaction on a pooled connection through whichever
            // manager owns the current id.
            Guid TransactionId = GetCurrentTransaction();

            if (!TransactionId.Equals(Constants.IMPLICIT_TRANSACTION))
            {
                mExplicit.BeginTransaction(conn,TransactionId);
                return;
            }

            mImplicit.BeginTransaction(conn);
        }

        Guid GetCurrentTransaction()
        {
            // A non-empty override takes priority over what TransactionManager reports.
            if (mCurrentTransactionToSkipTransactionManager != Guid.Empty)
                return mCurrentTransactionToSkipTransactionManager;

            return TransactionManager.Get().GetCurrentTransaction();
        }

        internal void UpdateTransactionUsage()
        {
            Guid transId = GetCurrentTransaction();

            // There is no usage to refresh for the implicit transaction.
            if (transId.Equals(Constants.IMPLICIT_TRANSACTION))
                return;

            mExplicit.UpdateTransactionUsage(transId);
        }

        internal List<CmConnection> GetTransactionConnections()
        {
            Guid transId = GetCurrentTransaction();

            // For the implicit transaction the result is null, not an empty list.
            if (transId.Equals(Constants.IMPLICIT_TRANSACTION))
                return null;

            return mExplicit.GetTransactionConnections(transId);
        }

        internal int SetTransactionTimeLimit(int limit)
        {
            Guid transId = GetCurrentTransaction();

            // Returns -1 for the implicit transaction without setting any limit.
            if (transId.Equals(Constants.IMPLICIT_TRANSACTION))
                return -1;

            return mExplicit.SetTransactionTimeLimit(transId, limit);
        }

        internal int EnsureSetTransactionTimeLimit(int limit)
        {
            Guid transId = GetCurrentTransaction();

            // Gives the same -1 result as SetTransactionTimeLimit in the implicit case.
            if (transId.Equals(Constants.IMPLICIT_TRANSACTION))
                return -1;

            return mExplicit.EnsureSetTransactionTimeLimit(transId, limit);
        }

        // This timeout is used to call UpdateTransactionUsage
        internal int GetUpdateTransactionTime()
        {
            Guid transId = GetCurrentTransaction();

            // int.MaxValue keeps TransactionUsageUpdater from practically ever refreshing usage
            // for the implicit transaction.
            if (transId.Equals(Constants.IMPLICIT_TRANSACTION))
                return int.MaxValue;
            
            // Example: with a server timeout of 600, a limit of -1 or 900 is replaced by 600,
            // giving an interval of 150. A limit of 200 is kept and gives 50.
            int transTimeLimit = mExplicit.GetTransactionTimeLimit(transId);
            int trTimeout = ServerConf.Get().GetTransactionTimeout();

            // ask serverconf for the server (transaction limit) timeout because the dialog could
            // have not been confirmed yet
            // because of that, we discard using the transTimeLimit, which can have extended the timeout
            if (transTimeLimit == -1 || transTimeLimit > trTimeout)
            {
                // in sqlserver, this is done because the transaction timelimit is taken before the 
                // timeout confirmation dialog is confirmed, and that value is not final
                transTimeLimit = trTimeout;
            }

            // Divide by 4 because we should update the time before than
            // the transaction is considered inactive 
            return (int)Math.Floor(transTimeLimit / 4.0);
        }

        // This timeout is used to call SetTransactionTimeLimit
        internal int GetTotalTransactionTime()
        {
            Guid transId = GetCurrentTransaction();

            // Returns -1 for the implicit transaction.
            if (transId.Equals(Constants.IMPLICIT_TRANSACTION))
                return -1;

            return mExplicit.GetTotalTransactionTime(transId);
        }

        bool mbInitialized;
        ExplicitTransactionManager mExplicit;
        ImplicitTransactionManager mImplicit;

        /// <summary>
        /// Guid.Empty means there is no override; see GetCurrentTransaction.
        /// </summary>
        Guid mCurrentTransactionToSkipTransactionManager = Guid.Empty;
    }

    ///////////////////////////////////////////////////////////////////////
    // helper classes
    ///////////////////////////////////////////////////////////////////////
    internal class TransactionData
    {
        /// <summary>
        /// TransactionData holds one database's connection, its open transaction and a list of
        /// commands that can be reused by type. Disposal goes through every command, logs failures
        /// and carries on, then empties the list.
        /// </summary>
        internal void DisposeCommands()
        { 
            foreach (CmCommand cmd in mCommands)
            {
                try
                {
                    cmd.DisposeCommand();
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error disposing command {0}", ex.Message);
                }
            }

            mCommands.Clear();
        }

        internal bool Contains(CmCommand command)
        {
            return mCommands.Contains(command);
        }

        internal void Add(CmCommand command)
        {
            mCommands.Add(command);
        }

        internal CmCommand GetCommand(EnumCommandType type)
        {
            // Returns and removes the first non-null command of the requested type, so a command
            // is handed out only once until it is added again. Null means no command of that type
            // is free.
            for (int i = 0; i < mCommands.Count; i++)
            {
                CmCommand cmd = mCommands[i];

                if (cmd == null)
                    continue;

                if (cmd.CmdType != type)
                    continue;

                mCommands.RemoveAt(i);
                return cmd;
            }

            return null;
        }

        internal CmConnection CmConnection;
        internal IDbTransaction Transaction;
        private List<CmCommand> mCommands = new List<CmCommand>();

        internal static readonly ILog mLog = LogManager.GetLogger("Transaction");
    }

    /// <summary>
    /// Maps database names to their TransactionData. FindDatabase gives null for an unknown name,
    /// and Set replaces any existing entry. GetAllTransactionsData returns a separate list that
    /// later Set or Clear calls don't change.
    /// </summary>
    internal class TransactionArea
    {
        internal TransactionData FindDatabase(string databaseName)
        {
            TransactionData ret;

            if (mData.TryGetValue(databaseName,out ret))
                return ret;

            return null;
        }

        internal void Set(string key,TransactionData data)
        {
            mData[key] = data;
        }

        internal void Clear()
        {
            mData.Clear();
        }

        internal List<TransactionData> GetAllTransactionsData()
        {
            return new List<TransactionData>(mData.Values);
        }

        Dictionary<string,TransactionData> mData = new Dictionary<string,TransactionData>();
    }

    /// <summary>
    /// Refreshes the current transaction's usage through the data connection, but at most once per
    /// interval. The interval comes from GetUpdateTransactionTime when the updater is built.
    /// </summary>
    public class TransactionUsageUpdater : ITransactionUsageUpdater
    {
        public TransactionUsageUpdater(DataConnection dataConn)
        {
            mDataConn = dataConn;
            mUpdateTransactionUsageTime = mDataConn.GetTransactionManager().GetUpdateTransactionTime();
        }

        public void UpdateTransactionUsage()
        {
            // The interval is compared against elapsed Environment.TickCount milliseconds.
            int currentTime = Environment.TickCount;

            // Only the check and the timestamp update are locked. One thread per interval passes,
            // and the database call runs outside the lock.
            lock (this)
            {
                if (currentTime - mUpdTime < mUpdateTransactionUsageTime)
                    return;

                // Example: with an interval of 150 and the last update at tick 1000, a call at
                // 1100 returns early. A call at 1150 updates and moves the mark to 1150.
                mUpdTime = currentTime;
            }

            mDataConn.UpdateTransactionUsage();
        }

        /// <summary>
        /// Restarts the interval, which pushes the next real update a full interval away.
        /// </summary>
        internal void ResetUpdateTime()
        {
            lock (this)
            {
                mUpdTime = Environment.TickCount;
            }
        }

        readonly DataConnection mDataConn;
        readonly int mUpdateTransactionUsageTime;

        /// <summary>
        /// The clock starts at construction, so the first real update waits one full interval.
        /// </summary>
        int mUpdTime = Environment.TickCount;
    }
} // namespace Codice.CM.Data
