/*
 * Resolves the objects that xlinks refer to through GUIDs. SolveChangesets maps each xlink's
 * changeset GUID to its numeric changeset ID in one batch call, and SolveBranches maps the source
 * and target branch GUIDs of all expansion rules to branch names. Null xlinks in the arguments are
 * skipped throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class XlinkObjectSolver
    {
        /// <summary>
        /// Returns null as a whole if any GUID has no changeset, so callers get either a complete
        /// map or nothing. Repeated GUIDs just overwrite the same key.
        /// </summary>
        internal static Dictionary<Guid, long> SolveChangesets(SEID seid,
            RepId repId, IItemHandler itemHandler, params Xlink[] xlinks)
        {
            IList<Guid> guids = new List<Guid>();
            foreach (Xlink xlink in xlinks)
            {
                if (xlink == null)
                    continue;

                guids.Add(xlink.ChangesetGuid);
            }

            IList<ChangesetInfo> infos = AuthenticatedCall.Run(seid,
                    () => itemHandler.GetChangesetsInfo(repId, guids));

            if (infos.Contains(null))
                return null;

            Dictionary<Guid, long> result = new Dictionary<Guid, long>();

            foreach (ChangesetInfo info in infos)
                result[info.GUID] = info.ChangesetId;

            return result;
        }

        /// <summary>
        /// Rule source branches are looked up in the parent repository and target branches in the
        /// target repository. A GUID already resolved as a source branch is not looked up again as
        /// a target, so it keeps its parent repository name. An empty xlink array gives an empty
        /// map.
        /// </summary>
        internal static Dictionary<Guid, String> SolveBranches(SEID seid,
            RepId parentRepId, RepId targetRepId, IBranchHandler branchHandler,
            params Xlink[] xlinks)
        {
            Dictionary<Guid, String> result = new Dictionary<Guid, String>();

            if (xlinks.Length == 0)
                return result;

            // Distinct keeps Add from throwing when several rules share a branch.
            foreach (Guid guid in GetRuleBranches(xlinks).Distinct())
                result.Add(guid, QueryBranchName(seid, guid, parentRepId, branchHandler));

            foreach (Guid guid in GetRuleTargetBranches(xlinks).Distinct())
            {
                if (!result.ContainsKey(guid))
                    result.Add(guid, QueryBranchName(seid, guid, targetRepId, branchHandler));
            }

            return result;
        }

        /// <summary>
        /// Builds a lazy sequence of every rule's source branch GUID across all non-null xlinks;
        /// nothing is read until it is enumerated.
        /// </summary>
        private static IEnumerable<Guid> GetRuleBranches(Xlink[] xlinks)
        {
            IEnumerable<Guid> result = Enumerable.Empty<Guid>();
            foreach (Xlink xlink in xlinks)
            {
                if (xlink == null)
                    continue;

                result = result.Concat(
                     xlink.ExpansionRules.SelectMany(
                         rule => new List<Guid>() { rule.Branch }));
            }

            return result;
        }

        /// <summary>
        /// Same as GetRuleBranches, but collects each rule's target branch GUID.
        /// </summary>
        private static IEnumerable<Guid> GetRuleTargetBranches(Xlink[] xlinks)
        {
            IEnumerable<Guid> result = Enumerable.Empty<Guid>();
            foreach (Xlink xlink in xlinks)
            {
                if (xlink == null)
                    continue;

                result = result.Concat(
                     xlink.ExpansionRules.SelectMany(
                         rule => new List<Guid>() { rule.TargetBranch }));
            }

            return result;
        }

        private static string QueryBranchName(
            SEID seid, Guid branchGuid, RepId repId, IBranchHandler branchHandler)
        {
            BranchInfo branchInfo = AuthenticatedCall.Run(seid,
                    () => branchHandler.GetBranchInfo(repId, branchGuid));

            // A branch that cannot be found is shown by its GUID string instead of a name.
            if (branchInfo == null)
                return branchGuid.ToString();

            return branchInfo.BranchName;
        }
    }
}
