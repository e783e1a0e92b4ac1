/*
 * Supplies data for replication sync: branch heads that match a filter, and which changeset Guids
 * already exist. It also gives branch candidates that exclude one replication source, a filter
 * over those candidates, the repository Guid, new-object info, and the replication source.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    public interface IReplicationSyncProvider
    {
        IList<BranchHead> GetBranchesHeads(
            BranchesFilter filter);

        List<Guid> GetExistingCsets(
            List<Guid> csGuids);

        IList<BranchCandidates> GetBranchesCandidates(
            List<Guid> branches,
            Guid excludedReplicationSource);

        /// <summary>
        /// Takes and returns IList&lt;BranchCandidates&gt;, so its input can be the output of
        /// GetBranchesCandidates.
        /// </summary>
        IList<BranchCandidates> FilterCandidates(
            IList<BranchCandidates> branchesCandidates);

        Guid GetRepositoryGuid();

        SyncNewObjectsInfoResponse GetNewObjectsInfo(
            SyncNewObjectsInfoRequest request);

        ReplicationSourceInfo GetReplicationSource();
    }
}
