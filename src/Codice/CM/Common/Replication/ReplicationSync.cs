/*
 * Serializable GUID-keyed records for branch synchronization: branch heads, label candidates,
 * candidate changesets per branch, and the request and response used to ask about new objects on
 * known and new branches.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class BranchHead
    {
        public Guid Branch;
        public Guid Changeset;
    }

    [Serializable]
    public class CandidateLabels
    {
        public Guid Label;
        public Guid Changeset;
    }

    [Serializable]
    public class BranchCandidates
    {
        public Guid Branch;
        public IList<Guid> Changesets;
    }

    [Serializable]
    public class SyncNewObjectsInfoRequest
    {
        public IList<Guid> Branches;
        public IList<Guid> NewBranches;
    }

    [Serializable]
    public class SyncNewObjectsInfoResponse
    {
        public IList<SyncBranchInfo> Branches;
        public IList<NewSyncBranchInfo> NewBranches;
    }
}
