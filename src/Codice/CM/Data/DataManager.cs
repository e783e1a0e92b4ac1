/*
 * Abstract base for data managers that keeps the DataConnection passed to Initialize, which must
 * run first because every transaction method dereferences mDataConn. SetLongTransactionKeepAlive
 * raises the transaction time limit, and RestoreTransactionKeepAlive sets it back to a given value
 * or to the server's configured timeout.
 */
namespace Codice.CM.Data
{
    public abstract class DataManager : IDataManager
    {
        protected DataConnection mDataConn = null;

        public abstract void TestConnection();

        internal void Initialize(DataConnection dataConn)
        {
            mDataConn = dataConn;
        }

        public void KeepTransactionAlive()
        {
            mDataConn.UpdateTransactionUsage();
        }

        public virtual int SetLongTransactionKeepAlive()
        {
            return mDataConn.GetTransactionManager().EnsureSetTransactionTimeLimit(10800000);
        }

        public void RestoreTransactionKeepAlive()
        {
            RestoreTransactionKeepAlive(-1);
        }

        public void RestoreTransactionKeepAlive(int originalTimeOut)
        {
            // -1 means no explicit value, so the timeout comes from the server configuration.
            if (originalTimeOut == -1)
            {
                originalTimeOut = Codice.CM.Server.ServerConf.Get().GetTransactionTimeout();
            }

            mDataConn.GetTransactionManager().SetTransactionTimeLimit(originalTimeOut);
        }

        public ITransactionUsageUpdater CreateTransactionUsageUpdater()
        {
            return new TransactionUsageUpdater(mDataConn);
        }
    }
}
