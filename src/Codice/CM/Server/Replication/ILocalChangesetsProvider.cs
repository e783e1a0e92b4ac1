/*
 * Lists the changesets and merge links on a branch, given a repository id and a branch Guid.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication
{
    public interface ILocalChangesetsProvider
    {
        ReplicatedChangesetInfo[] GetChangesetsOnBranch(
            RepId repId, Guid brGuid);

        MergeLink[] GetMergeLinksOnBranch(
            RepId repId, Guid brGuid);
    }
}
