/*
 * Supplies seid-creation locks within one process using two monitors: one shared by all
 * repositories regardless of repId, and one for the repositories scope. Acquire returns null as
 * the lease and release ignores it. Monitor requires each release to happen on the thread that
 * acquired the lock.
 */
namespace Codice.CM.Data.Security
{
    internal class LocalSeidCreatorLocker : ISeidCreatorLocker
    {
        public object AcquireRepositoryLock(Codice.CM.Common.RepId repId)
        {
            System.Threading.Monitor.Enter(mRepositorySync);
            return null;
        }

        public void ReleaseRepostioryLock(object lease)
        {
            System.Threading.Monitor.Exit(mRepositorySync);
        }

        public object AcquireRepositoriesLock()
        {
            System.Threading.Monitor.Enter(mRepositoriesSync);
            return null;
        }

        public void ReleaseRepositoriesLock(object lease)
        {
            System.Threading.Monitor.Exit(mRepositoriesSync);
        }

        object mRepositoriesSync = new object();
        object mRepositorySync = new object();
    }
}
