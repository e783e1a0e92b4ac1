/*
 * Filters replication source rows by passing each row's Repository value to a caller-supplied
 * predicate, such as name => name.StartsWith("main"). What counts as a match, including case
 * handling, is decided entirely by that predicate.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReplicationSourceRepositoryName : IFindCondition<ReplicationSourceRow>
    {
        internal FindByReplicationSourceRepositoryName(
            System.Func<string, bool> repositoryNameCondition)
        {
            mRepositoryNameCondition = repositoryNameCondition;
        }

        bool IFindCondition<ReplicationSourceRow>.Matches(
            ref ReplicationSourceRow current)
        {
            return mRepositoryNameCondition(current.Repository);
        }

        private System.Func<string, bool> mRepositoryNameCondition;
    }
}
