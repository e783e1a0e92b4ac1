/*
 * Serializable status records: a source plus a list of pending branches, each carrying incoming
 * and outgoing changeset GUID lists; every reference starts null.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationSyncStatus
    {
        public ReplicationSourceInfo Source = null;
        public IList<PendingBranch> Branches = null;
    }

    [Serializable]
    public class PendingBranch
    {
        public SyncBranchInfo Branch = null;
        public IList<Guid> IncommingChangesets = null;
        public IList<Guid> OutgoingChangesets = null;
    }
}
