/*
 * Pairs a replicated changeset marked as the initial common one with an array of changeset ids.
 */
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.LogWrapper;

namespace Codice.CM.Server.Replication
{
    public class MissingReplicationChangesets
    {
        public ReplicatedChangesetInfo InitialCommonChangeset;

        public long[] MissingChangesets;
    }
}
