/*
 * Writes ACLs and their assignments to repository objects and triggers, and clears ACL caches for
 * one repository, for all repositories, or for tests.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IAclStore
    {
        void UpdateAcl(Acl acl);
        void CreateAcl(Acl acl);
        void UpdateRepObjectAcl(RepId repId, long objId, long aclId);
        void UpdateTriggerAcl(long triggerId, long aclId);
        void CleanRepositoriesAclCache();
        void CleanAclCache(RepId repId);
        void CleanAclCachesForTesting();
    }
}
