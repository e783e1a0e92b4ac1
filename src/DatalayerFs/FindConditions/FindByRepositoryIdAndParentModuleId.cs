/*
 * Matches repository rows by Id together with ParentModuleId rather than ModuleId. For example,
 * (7, 2) accepts a row with Id 7 and ParentModuleId 2, whatever its own ModuleId is.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRepositoryIdAndParentModuleId : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryIdAndParentModuleId(
            uint id, uint parentModuleId)
        {
            mTargetId = id;
            mTargetParentModuleId = parentModuleId;
        }

        bool IFindCondition<RepositoryRow>.Matches(
            ref RepositoryRow current)
        {
            return current.Id == mTargetId
                && current.ParentModuleId == mTargetParentModuleId;
        }

        private uint mTargetId;
        private uint mTargetParentModuleId;
    }
}
