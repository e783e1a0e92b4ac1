using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace DatalayerFs
{
    /// <summary>
    /// No transaction timeouts apply to file storage, so the keep-alive members do nothing.
    /// </summary>
    class DataManager : IDataManager
    {
        /// <summary>
        /// The files are opened on use, so there is no connection to test.
        /// </summary>
        void IDataManager.TestConnection()
        {
        }

        void IDataManager.KeepTransactionAlive()
        {
        }

        int IDataManager.SetLongTransactionKeepAlive()
        {
            // -1 is returned because there is no original timeout to restore.
            return -1;
        }

        void IDataManager.RestoreTransactionKeepAlive()
        {
        }

        void IDataManager.RestoreTransactionKeepAlive(int originalTimeOut)
        {
        }

        ITransactionUsageUpdater IDataManager.CreateTransactionUsageUpdater()
        {
            return new TransactionUsageUpdater();
        }
    }
}
