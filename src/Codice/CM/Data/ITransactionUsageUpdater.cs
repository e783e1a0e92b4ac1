/*
 * A single-call hook that updates transaction usage; IDataManager.CreateTransactionUsageUpdater
 * supplies instances.
 */
namespace Codice.CM.Data
{
    public interface ITransactionUsageUpdater
    {
        void UpdateTransactionUsage();
    }
}
