/*
 * Supplies the replicator query, the cloner query and the changeset tree fetcher from the active
 * backend: the file-system datalayer when loaded, otherwise the SQL datalayer. Like the other
 * factories, it throws while a datalayer reload is running.
 */
using Codice.CM.Data.Replication;
using DatalayerFs;

namespace Codice.CM.Data
{
    public static class ReplicatorQueryFactory
    {
        public static IReplicatorQuery GetReplicatorQuery()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetReplicatorQuery();

            return Datalayer.Sql().GetReplicatorQuery();
        }

        public static IClonerQuery GetClonerQuery()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetClonerQuery();

            return Datalayer.Sql().GetClonerQuery();
        }

        public static IBackendTreesFetcher GetChangesetTreeReplicator()
        {
            if (Datalayer.IsFsDatalayer)
                return Datalayer.Fs().GetChangesetTreeReplicator();

            return Datalayer.Sql().GetChangesetTreeReplicator();
        }
    }
}
