/*
 * Locks the storage as a whole, and locks, lists or unlocks objects for a given transaction id.
 */
namespace Codice.CM.Server.Lock
{
    public interface IRepositoryLockStorage
    {
        void LockStorage();
        void UnlockStorage();

        void UnlockObjects(TransactionId trId);

        RepLocks GetLockedObjects(TransactionId trId);

        void LockObjects(TransactionId trId, TransactionLocks transactionLocks);
    }
}
