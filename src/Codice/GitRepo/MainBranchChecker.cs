/*
 * Identifies the main branch by comparing the branch GUID with one fixed GUID, whatever the branch
 * name is.
 */
using System;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    internal static class MainBranchChecker
    {
        internal static bool IsMainBranch(BranchInfo branch)
        {
            return mMainBranchGuid == branch.GUID;
        }

        static readonly Guid mMainBranchGuid =
            new Guid("{5fc2d7c8-05e1-4987-9dd9-74eaec7c27eb}");
    }
}
