/*
 * Fetches all branches of a repository through a branch query on the item handler, and checks that
 * no branch name occurs twice.
 */
using System;

using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.GitRepo
{
    internal static class BranchesRetriever
    {
        internal static List<BranchInfo> GetBranches(RepId repId)
        {
            Query query = new Query();
            query.ObjectType = EnumQueryObjectType.Branch;

            // Each element is cast to BranchInfo in the loop, so an element of any other type
            // throws InvalidCastException.
            var branchesInfo = (System.Collections.IList)ServiceHandlers
                .GetItemHandler().ExecuteSimpleQuery(repId, query);

            List<BranchInfo> branches = new List<BranchInfo>();

            foreach (BranchInfo branchInfo in branchesInfo)
            {
                branches.Add(branchInfo);
            }

            return branches;
        }

        internal static void CheckDuplicatedBranches(
            List<BranchInfo> branches,
            string repName)
        {
            // Used as a set. The default string comparer is ordinal and case-sensitive, so "Main"
            // and "main" count as different names.
            Dictionary<string, object> branchCache = new Dictionary<string, object>();

            foreach (BranchInfo branch in branches)
            {
                // Stops at the first repeated name; for main, dev, main, the exception names main.
                if (branchCache.ContainsKey(branch.Name))
                {
                    throw new Exception(
                        string.Format("The branch '{0}' is duplicated in the repository '{1}'. Please, keep just one.",
                        branch.Name, repName));
                }

                branchCache.Add(branch.Name, null);
            }
        }
    }
}
