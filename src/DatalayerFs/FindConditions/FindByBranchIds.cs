/*
 * Matches branches whose Id is in a set. The Build methods here hand their computed branch ids to
 * this filter.
 */
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByBranchIds : IFindCondition<BranchRow>
    {
        /// <summary>
        /// Long ids are narrowed to int to fit BranchRow.Id. The set overload instead keeps the
        /// caller's set without copying it.
        /// </summary>
        internal FindByBranchIds(IEnumerable<long> brIds)
        {
            mTargetBranchIds = new HashSet<int>();

            foreach (long brId in brIds)
            {
                int sourceId = (int)brId;
                mTargetBranchIds.Add(sourceId);
            }
        }

        internal FindByBranchIds(HashSet<int> brIds)
        {
            mTargetBranchIds = brIds;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mTargetBranchIds.Contains(current.Id);
        }

        HashSet<int> mTargetBranchIds;
    }
}
