/*
 * Matches replication source rows whose Repository and Server both equal the given values, using
 * C# string equality. The constructor takes server before repository, so argument order matters,
 * and a null target matches only a null field.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceRepositoryAndServer : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceRepositoryAndServer(
            string server, string repository)
        {
            mTargetRepository = repository;
            mTargetServer = server;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return (current.Repository == mTargetRepository) && (current.Server == mTargetServer);
        }

        private string mTargetRepository;
        private string mTargetServer;
    }
}
