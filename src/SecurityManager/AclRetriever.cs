/*
 * Supplies access-control lists to the permission checker by forwarding each lookup, with or
 * without an explicit ACL id, to AclStore.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    public class AclRetriever : CheckPerm.CheckPermission.IAclRetriever
    {
        public Acl GetAcl(SOT sot)
        {
            return AclStore.Get().GetAcl(sot);
        }

        public Acl GetAcl(SOT sot, long aclId)
        {
            return AclStore.Get().GetAcl(sot, aclId);
        }
    }
}
