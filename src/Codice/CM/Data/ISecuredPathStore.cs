/*
 * Creates a secured path from a path, a tag, an ACL id and an owner, and returns its new id. It
 * updates a secured path together with its branch entries, deletes one, and removes a branch's
 * references.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface ISecuredPathStore
    {
        long CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            long aclId,
            SEID owner);

        void UpdateSecuredPath(
            SecuredPathInfo securedPathInfo,
            SecuredPathBranchEntry[] securedPathBranchEntries);

        void DeleteSecuredPath(SecuredPathInfo securedPathInfo);

        void RemoveBranchReferences(
            RepId repId,
            long brId);
    }
}
