/*
 * Copies a local changeset into its replication form, taking the parent GUID from the caller
 * because the local record holds only the parent's numeric id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class ReplicatedChangesetInfoBuilder
    {
        internal static ReplicatedChangesetInfo Build(ChangesetInfo csInfo, System.Guid parentGuid)
        {
            ReplicatedChangesetInfo rCsInfo = new ReplicatedChangesetInfo();
            rCsInfo.bIsComplete = csInfo.bIsComplete;
            rCsInfo.BranchId = csInfo.BranchId;
            rCsInfo.ChangesetId = csInfo.ChangesetId;
            rCsInfo.Comment = csInfo.Comment;
            rCsInfo.GUID = csInfo.GUID;
            rCsInfo.Owner = csInfo.Owner;
            rCsInfo.ParentId = csInfo.ParentId;
            // ParentGUID is the only field that is not copied from csInfo.
            rCsInfo.ParentGUID = parentGuid;
            rCsInfo.RepId = csInfo.RepId;
            rCsInfo.UtcTimeStamp = csInfo.UtcTimeStamp;

            return rCsInfo;
        }
    }
}
