/*
 * Adds a check of permissions on a SOT object to ICheckPermission.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    public interface ICheckSOTPermission : ICheckPermission
    {
        bool CheckSOTPermission(SOT obj, Permissions permissions);
    }
}
