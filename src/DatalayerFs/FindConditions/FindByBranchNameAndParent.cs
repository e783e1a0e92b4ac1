/*
 * Finds a branch by exact name under a given parent. The parent id check runs first, so a name is
 * read through the names reader only for that parent's children. The caller owns the reader and
 * must keep it open while rows are tested.
 */
using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.FindConditions
{
    class FindByBranchNameAndParent : IFindCondition<BranchRow>
    {
        internal FindByBranchNameAndParent(
            string name,
            int parentId,
            PlasticBinaryReader namesReader)
        {
            mTargetName = name;
            mTargetParentId = parentId;
            mNamesReader = namesReader;
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            if (current.ParentId != mTargetParentId)
                return false;

            return mTargetName == NameReader.ReadName(current.NameOffset, mNamesReader);
        }

        string mTargetName;
        int mTargetParentId;
        PlasticBinaryReader mNamesReader;
    }
}
