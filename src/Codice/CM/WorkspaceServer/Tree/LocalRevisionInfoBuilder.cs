/*
 * Builds the revision info for a locally added item: it has no stored revision, changeset or
 * parent, so those are -1; it is checked out, owned by the current user and placed in the given
 * repository, branch and item.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer.Tree
{
    public static class LocalRevisionInfoBuilder
    {
        public static RevisionInfo BuildLocalAddRevisionInfo(
            RepId repId, long brId, long itemId, EnumRevisionType revType)
        {
            RevisionInfo revInfo = new RevisionInfo();

            revInfo.Id = -1;
            revInfo.BranchId = brId;
            revInfo.Changeset = -1;
            revInfo.ItemId = itemId;
            revInfo.Owner = UserInfo.Get().GetCurrentSEID();
            revInfo.ParentId = -1;
            revInfo.CheckedOut = true;
            revInfo.Type = revType;
            revInfo.RepId = repId;

            return revInfo;
        }
    }
}
