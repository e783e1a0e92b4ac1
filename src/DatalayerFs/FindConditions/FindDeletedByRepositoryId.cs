/*
 * Matches deleted repository rows whose Id and ModuleId both equal the targets, the same pair test
 * FindByRepositoryId applies to RepositoryRow. For example, (7, 0) accepts only Id 7 with ModuleId
 * 0.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindDeletedByRepositoryId : IFindCondition<DeletedRepositoryRow>
    {
        internal FindDeletedByRepositoryId(uint id, uint moduleId)
        {
            mTargetId = id;
            mTargetModuleId = moduleId;
        }

        bool IFindCondition<DeletedRepositoryRow>.Matches(
            ref DeletedRepositoryRow current)
        {
            return current.Id == mTargetId
                && current.ModuleId == mTargetModuleId;
        }

        private uint mTargetId;
        private uint mTargetModuleId;
    }
}
