/*
 * Decides whether a repository row should replace the current pick during a scan. The row must
 * carry the target parent Id and a strictly larger ModuleId than result. For example, if result
 * has ModuleId 3, a row with 5 is selected and one with 3 is not.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class SelectLastRepositoryModule : ISelectFunction<RepositoryRow>
    {
        internal SelectLastRepositoryModule(uint parentId)
        {
            mTargetParentId = parentId;
        }

        bool ISelectFunction<RepositoryRow>.IsSelected(
            ref RepositoryRow current,
            ref RepositoryRow result)
        {
            return current.Id == mTargetParentId
                && current.ModuleId > result.ModuleId;
        }

        private uint mTargetParentId;
    }
}
