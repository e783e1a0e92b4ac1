/*
 * Sets the per-call LDAP authentication control, a type nested in SystemRunner.
 */
using static Codice.CM.Server.SystemRunner;

namespace Codice.CM.Server
{
    public interface ISecurityHandlerService
    {
        void SetLdapAuthPerCall(ILdapAuthPerCallControl ctl);
    }
}
