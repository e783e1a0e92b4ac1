/*
 * Reads ACLs for repositories, repository objects, the repository server and triggers, reserves
 * new repository ACL ids, and loads a repository's ACLs.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IAclQuery
    {
        Acl GetRepositoryAcl(RepId repId);
        Acl GetRepositoryServerAcl();
        Acl GetRepObjectAcl(RepId repId, long objId);
        Acl GetRepAcl(RepId repId, long aclId);
        long GetNextRepositoryAclId(RepId repId);
        /// <summary>
        /// This method takes a count but still returns a single long.
        /// </summary>
        long GetNextRepositoryAclIds(RepId repId, int count);
        Acl GetParentAcl(Acl acl, long parentAclId);
        Acl GetTriggerAcl(long triggerId);
        Dictionary<long, long> GetRepObjectsAclIds(
            RepId repId, ICollection<long> objIds);
        void LoadRepositoryAcls(RepId repId);
    }
}
