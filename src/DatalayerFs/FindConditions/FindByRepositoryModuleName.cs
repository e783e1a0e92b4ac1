/*
 * Finds a named module row inside a repository. The row's Id must equal parentId, its ModuleId
 * must be nonzero, its ParentModuleId must equal the target and its Name must equal name under C#
 * string equality.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRepositoryModuleName : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryModuleName(
            uint parentId, uint parentModuleId, string name)
        {
            mTargetParentId = parentId;
            mTargetParentModuleId = parentModuleId;
            mTargetName = name;
        }

        bool IFindCondition<RepositoryRow>.Matches(
            ref RepositoryRow current)
        {
            return current.Id == mTargetParentId
                && current.ModuleId != 0
                && current.ParentModuleId == mTargetParentModuleId
                && current.Name == mTargetName;
        }

        private uint mTargetParentId;
        private uint mTargetParentModuleId;
        private string mTargetName;
    }
}
