/*
 * Matches repository rows whose Name equals the given name exactly and whose ModuleId is zero.
 * Rows with a nonzero ModuleId that share the name are skipped.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRepositoryName : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryName(string name)
        {
            mTargetName = name;
        }

        bool IFindCondition<RepositoryRow>.Matches(
            ref RepositoryRow current)
        {
            return current.ModuleId == 0
                && current.Name == mTargetName;
        }

        private string mTargetName;
    }
}
