/*
 * Resolves a branch GUID to its BranchInfo with a full path name. It looks first in the branches
 * being pushed, then in the destination repository. The pushed list is searched linearly by GUID
 * or by id. The name is rebuilt by walking parent ids through the same two sources.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Replication
{
    internal static class PushedBranchesResolver
    {
        /// <summary>
        /// Returns null when the GUID maps to no id, or when the id maps to no branch.
        /// </summary>
        internal static BranchInfo ResolveBranchInfo(
            RepId repId,
            Guid brGuid,
            List<BranchInfo> pushedBranches)
        {
            long brId = ResolveBranchIdFromGuid(repId, brGuid, pushedBranches);

            if (brId == -1)
                return null;

            BranchInfo brInfo = GetBranchInfo(repId, brId, pushedBranches);

            if (brInfo == null)
                return null;

            brInfo.Name = GetBranchName(repId, brInfo.Name, brInfo.ParentBranchId, pushedBranches);

            return brInfo;
        }

        static BranchInfo GetBranchInfo(
            RepId repId,
            long brId,
            List<BranchInfo> pushedBranches)
        {
            BranchInfo brInfo = GetBranchInfoFromPushedBranches(brId, pushedBranches);
            if (brInfo != null)
                return brInfo;

            return DataQueryFactory.Get().GetBranchInfo(repId, brId);
        }

        static BranchInfo GetBranchInfoFromPushedBranches(
            long brId,
            List<BranchInfo> pushedBranches)
        {
            foreach (BranchInfo pushedBranch in pushedBranches)
            {
                if (pushedBranch.Id == brId)
                    return pushedBranch;
            }

            return null;
        }

        /// <summary>
        /// Builds the full name recursively from the branch's parents. Example: "task1" whose
        /// parent is "main", with main's parent id -1, gives "/main/task1". A name already starting
        /// with "/" is taken as complete. When a parent cannot be found, that level's name is
        /// returned without a leading slash.
        /// </summary>
        static string GetBranchName(
            RepId repId,
            string name,
            long parentId,
            List<BranchInfo> pushedBranches)
        {
            if (name.StartsWith("/"))
                return name;

            if (parentId == -1)
            {
                return "/" + name;
            }

            BranchInfo brInfo = GetBranchInfo(repId, parentId, pushedBranches);
            if (brInfo == null)
                return name;

            return GetBranchName(repId, brInfo.Name, brInfo.ParentBranchId, pushedBranches) + "/" + name;
        }

        /// <summary>
        /// The destination lookup's result is returned as is; ResolveBranchInfo treats -1 as not
        /// found.
        /// </summary>
        static long ResolveBranchIdFromGuid(
            RepId repId,
            Guid brGuid,
            List<BranchInfo> pushedBranches)
        {
            long brId = GetBranchIdFromPushedBranches(brGuid, pushedBranches);

            if (brId == -1)
                return DataQueryFactory.Get().GetObjectIdFromGuid(repId, brGuid, ObjectType.Branch);

            return brId;
        }

        static long GetBranchIdFromPushedBranches(
            Guid brGuid,
            List<BranchInfo> pushedBranches)
        {
            foreach (BranchInfo pushedBranch in pushedBranches)
            {
                if (pushedBranch.GUID == brGuid)
                    return pushedBranch.Id;
            }

            return -1;
        }
    }
}
