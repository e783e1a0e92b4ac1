namespace Codice.CM.Data
{
    /// <summary>
    /// Provides server access to all the data store.
    /// </summary>
    public interface IDataManager
    {
        void TestConnection();

        void KeepTransactionAlive();

        /// <summary>
        /// Returns the previous timeout so RestoreTransactionKeepAlive(int) can put it back once
        /// the long operation ends.
        /// </summary>
        int SetLongTransactionKeepAlive();

        void RestoreTransactionKeepAlive();

        void RestoreTransactionKeepAlive(int originalTimeOut);

        ITransactionUsageUpdater CreateTransactionUsageUpdater();
    }
}
