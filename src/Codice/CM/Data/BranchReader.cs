/*
 * Turns the branch row at the reader's current position into a BranchInfo for replication. It
 * copies the name, id, parent branch, smart flag and changeset from the Branch that ObjectManager
 * builds, then adds the replication fields read from the same row.
 */
using Codice.CM.Common;
using Codice.CM.Data.Replication;

namespace Codice.CM.Data
{
    internal static class BranchReader
    {
        internal static BranchInfo Read(
            RepId repId, CmDataReader cmreader)
        {
            // build internal branch info
            Branch branch = ObjectManager.GetBranch(repId, cmreader);

            BranchInfo info = new BranchInfo(branch.Name);
            info.Id = branch.ObjId;
            info.RepId = repId;
            info.ParentBranch = branch.FIdParent;
            info.IsSmart = branch.bIsSmart;
            info.Changeset = branch.IChangesetId;

            // set useful repository cloning info
            SqlReplicatorQuery.ReadRepObjectInfo(cmreader.Reader,
                cmreader.DataConnection.Provider, info);

            return info;
        }
    }
}
