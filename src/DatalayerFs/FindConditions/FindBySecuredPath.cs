/*
 * Filters secured-path rows by id, by exact path and tag, by branch, or by branch and path. The
 * two branch filters treat a row with an empty AffectedBranches array as applying to every branch,
 * so such a row matches any target branch. Otherwise the target branch must appear in the array,
 * which is scanned linearly.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindBySecuredPathId : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            return current.Id == mTargetId;
        }

        internal FindBySecuredPathId(int securedPathId)
        {
            mTargetId = securedPathId;
        }

        private int mTargetId;
    }

    internal class FindBySecuredPathTag : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            // Both comparisons use string equality, which is ordinal and case-sensitive. A path
            // that differs only in letter case does not match.
            return current.Path == mTargetPath &&
                   current.Tag == mTargetTag;
        }

        internal FindBySecuredPathTag(string path, string tag)
        {
            mTargetPath = path;
            mTargetTag = tag;
        }

        private string mTargetPath;
        private string mTargetTag;
    }

    internal class FindBySecuredPathBranchId : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            // An empty list means the row is not limited to particular branches. For example, a
            // row with [] matches branch 7, but a row with [3, 5] does not.
            if (current.AffectedBranches.Length == 0)
                return true;

            for (int i = 0; i < current.AffectedBranches.Length; i++)
            {
                if (current.AffectedBranches[i] == mTargetBranchId)
                    return true;
            }
            return false;
        }

        internal FindBySecuredPathBranchId(int branchId)
        {
            mTargetBranchId = branchId;
        }

        private int mTargetBranchId;
    }

    internal class FindBySecuredPathBranchIdAndPath
        : IFindCondition<SecuredPathRow>
    {
        bool IFindCondition<SecuredPathRow>.Matches(ref SecuredPathRow current)
        {
            // The path is checked first, so rows on other paths never reach the branch scan.
            if (current.Path != mTargetPath)
                return false;

            if (current.AffectedBranches.Length == 0)
                return true;

            for (int i = 0; i < current.AffectedBranches.Length; i++)
            {
                if (current.AffectedBranches[i] == mTargetBranchId)
                    return true;
            }
            return false;
        }

        internal FindBySecuredPathBranchIdAndPath(int branchId, string path)
        {
            mTargetBranchId = branchId;
            mTargetPath = path;
        }

        private int mTargetBranchId;
        private string mTargetPath;
    }
}
