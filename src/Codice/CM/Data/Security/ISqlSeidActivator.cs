/*
 * Declares internal SEID activation on top of ISeidActivator, caches for ACLs and for the
 * repository server owner, and lock contracts for SEID creation.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data.Security
{
    internal interface ISqlSeidActivator : ISeidActivator
    {
        void AddNewActiveUser(SEID seid);
        void AddNewInactiveUser(SEID seid);
        void AddUsersFromReconnectedRepo(RepId repId);

        void Refresh();
    }

    internal interface IAclCache
    {
        void SetAcl(Acl acl);
    }

    public interface IRepServerOwnerCache
    {
        SEID GetRepServerOwner();
        void SetRepServerOwner(SEID owner);
    }

    /// <summary>
    /// Each Acquire method returns an opaque object that the matching Release method takes back.
    /// </summary>
    public interface ISeidCreatorLocker
    {
        object AcquireRepositoryLock(RepId repId);
        void ReleaseRepostioryLock(object lockInfo);

        object AcquireRepositoriesLock();
        void ReleaseRepositoriesLock(object lockInfo);
    }
}
