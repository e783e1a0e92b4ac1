/*
 * Picks the one branch that a replication package is about and returns it with its Name replaced
 * by a full slash-separated path. GetReplicatedBranch reads the package's branches and returns the
 * only one directly when there is just one. Otherwise the package's changesets decide. With no
 * changesets, the chosen branch is the one that no other packaged branch names as its parent. With
 * changesets, it is the single branch that owns complete changesets. The chosen BranchInfo is then
 * renamed by walking its parent ids through the packaged branches.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server
{
    internal static class ReplicatedBranchFromPackageCalculator
    {
        internal static BranchInfo GetReplicatedBranch(PackageReader packReader)
        {
            IList branches = packReader.ReadObjects(ObjectIndex.Branches);
            if (branches == null || branches.Count == 0)
                return null; // invalid package to process

            // A single branch keeps its stored Name; the full-path expansion below is skipped.
            if (branches.Count == 1)
                return (BranchInfo)branches[0];

            IList changesets = packReader.ReadObjects(ObjectIndex.Changesets);

            BranchInfo brInfo = (changesets == null || changesets.Count == 0) ?
                GetBranchWithoutChildren(branches) :
                GetCompletedChangesetsBranch(branches, changesets);

            if (brInfo == null)
                return null;

            brInfo.Name = GetFullBranchName(brInfo, branches);

            return brInfo;
        }

        static BranchInfo GetBranchWithoutChildren(IList branches)
        {
            HashSet<long> parentBrIds = new HashSet<long>();

            // Collecting every ParentBranch value first lets the second loop find a branch with no
            // children in the package in linear time.
            foreach (BranchInfo branch in branches)
                parentBrIds.Add(branch.ParentBranch);

            foreach (BranchInfo branch in branches)
            {
                // If several branches have no children, the first one in package order is
                // returned.
                if (!parentBrIds.Contains(branch.Id))
                    return branch;
            }

            return null;
        }

        static BranchInfo GetCompletedChangesetsBranch(IList branches, IList changesets)
        {
            long completedBranchId = -1;

            foreach (ChangesetInfo chset in changesets)
            {
                // Changesets with a negative BranchId are ignored. For example, complete
                // changesets on branches 5, 5 and then 7 set the id to 5 and then return null at
                // 7, because two branches hold complete changesets.
                if (chset.bIsComplete && chset.BranchId >= 0 && completedBranchId != chset.BranchId)
                {
                    if (completedBranchId != -1)
                        return null; // at least two completed branches found

                    completedBranchId = chset.BranchId;
                }
            }

            if (completedBranchId == -1)
                return null;

            foreach (BranchInfo branch in branches)
            {
                if (branch.Id == completedBranchId)
                    return branch;
            }

            return null;
        }

        static string GetFullBranchName(BranchInfo replicatedBrInfo, IList branches)
        {
            string retFullBranchName = PATH_CHAR + replicatedBrInfo.Name;

            if (replicatedBrInfo.ParentBranch == -1)
                return retFullBranchName;

            Dictionary<long, BranchInfo> brInfos = new Dictionary<long, BranchInfo>();

            foreach (BranchInfo branch in branches)
                brInfos.Add(branch.Id, branch);

            BranchInfo nextBranch = replicatedBrInfo;

            while (nextBranch.ParentBranch != -1)
            {
                // When a parent id is missing from the package, the bare Name is returned with no
                // leading slash.
                if (!brInfos.TryGetValue(nextBranch.ParentBranch, out nextBranch))
                    return replicatedBrInfo.Name;

                // Names are prepended while walking up. For example, "task1" whose parent 3 is
                // "main" (ParentBranch -1) becomes "/main" + "/task1" = "/main/task1".
                retFullBranchName = PATH_CHAR + nextBranch.Name + retFullBranchName;
            }

            return retFullBranchName;
        }

        const string PATH_CHAR = "/";
    }
}
