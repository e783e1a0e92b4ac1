/*
 * Returns a new in-memory lock storage on each call; the repository id is not used.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    internal class LocalRepositoryLockCacheBuilder : IRepositoryLockStorageBuilder
    {
        public IRepositoryLockStorage Build(RepId repId)
        {
            return new LocalRepositoryLockCache();
        }
    }
}
