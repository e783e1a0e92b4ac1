/*
 * Builds an IRepositoryLockStorage for a given repository id.
 */
using Codice.CM.Common;

namespace Codice.CM.Server.Lock
{
    public interface IRepositoryLockStorageBuilder
    {
        IRepositoryLockStorage Build(RepId repId);
    }
}
