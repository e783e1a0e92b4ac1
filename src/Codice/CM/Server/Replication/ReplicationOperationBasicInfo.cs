/*
 * A mutable struct that bundles repository and branch info, a replication log entry id and a
 * non-generic branch list. Because it is a struct it is copied on assignment, so changing a copy's
 * fields leaves the original as it was.
 */
using System.Collections;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    public struct ReplicationOperationBasicInfo
    {
        public RepositoryInfo repInfo;
        public BranchInfo brInfo;
        public long replicationLogEntryId;
        public IList branches;
    }
}
