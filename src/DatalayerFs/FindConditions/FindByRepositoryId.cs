/*
 * Matches repository rows whose Id and ModuleId both equal the targets, so the pair picks exact
 * rows. For example, (7, 0) accepts Id 7 with ModuleId 0 only.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRepositoryId : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryId(uint id, uint moduleId)
        {
            mTargetId = id;
            mTargetModuleId = moduleId;
        }

        bool IFindCondition<RepositoryRow>.Matches(
            ref RepositoryRow current)
        {
            return current.Id == mTargetId
                && current.ModuleId == mTargetModuleId;
        }

        private uint mTargetId;
        private uint mTargetModuleId;
    }
}
