/*
 * Chooses the branch to work on in a writable xlinked repository for a given branch of the parent
 * repository. An expansion rule on the xlink whose Branch matches the parent branch GUID decides
 * it directly. Without one, the branch of the xlinked changeset is either reused, or a child
 * branch named after the root branch's short name is found or created under it.
 * bAllowBranchExpansion controls whether branches may be created and whether resolved rules are
 * passed to the IExpansionRulesUpdater. All repository lookups and branch creation go through the
 * supplied IBranchHandler and IItemHandler.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

namespace Codice.Client.Common.Xlinks
{
    public static class XlinkBranchExpander
    {
        public interface IExpansionRulesUpdater
        {
            void UpdateExpansionRule(string xlinkCmPath, ExpansionRule newRule);
        }

        public static BranchInfo GetXlinkExpansionBranchInfo(
            RepositoryInfo xlinkRepInfo,
            string xlinkCmPath,
            Xlink xlink,
            long changesetId,
            BranchInfo rootBrInfo,
            BranchInfo parentRepBrInfo,
            bool bAllowBranchExpansion,
            IExpansionRulesUpdater rulesUpdater,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            // Null or read-only xlinks never expand, so the caller gets null.
            if (xlink == null || !xlink.Writable)
                return null;

            ExpansionRule rule = GetExpansionRule(xlink, parentRepBrInfo);

            if (rule != null)
            {
                // A user-defined rule is copied and passed on marked as not user-defined, which
                // leaves the instance held by the xlink unchanged.
                if (rule.bIsUserDefined && bAllowBranchExpansion)
                {
                    rule = rule.Clone();
                    rule.bIsUserDefined = false;
                    UpdateExpansionRule(rule, xlinkCmPath, rulesUpdater);
                }

                // A rule's target branch that no longer exists throws BR_NOT_FOUND when expansion
                // is allowed; otherwise null is returned.
                return GetBranchInfo(xlinkRepInfo, rule.TargetBranch, bAllowBranchExpansion, brHandler);
            }

            // Only the last segment of the root branch name is used, e.g. "/main/task001" gives
            // "task001".
            BranchInfo expandedBranchInfo = ExpandBranchInfo(
                xlinkRepInfo.Id,
                xlink,
                changesetId,
                GetBranchName(rootBrInfo.Name),
                rootBrInfo.Comment,
                bAllowBranchExpansion,
                brHandler,
                itemHandler);

            if (expandedBranchInfo == null)
                return null;

            // Records the new mapping from the parent branch GUID to the expanded branch, so the
            // next call takes the rule path above.
            if (bAllowBranchExpansion)
            {
                rule = new ExpansionRule();
                rule.Branch = parentRepBrInfo.GUID;
                rule.TargetBranch = expandedBranchInfo.GUID;
                UpdateExpansionRule(rule, xlinkCmPath, rulesUpdater);
            }

            return expandedBranchInfo;
        }

        static ExpansionRule GetExpansionRule(Xlink xlink, BranchInfo parentRepBranchInfo)
        {
            if (xlink.ExpansionRules == null)
                return null;

            foreach (ExpansionRule rule in xlink.ExpansionRules)
            {
                if (rule.Branch == parentRepBranchInfo.GUID)
                    return rule;
            }

            return null;
        }

        /// <summary>
        /// Example: the xlinked changeset is on "/main" and the short name is "task001". "/main" is
        /// reused only if the xlink has no rules and its short name already equals "task001".
        /// Otherwise "/main/task001" is reused if it starts at this changeset, and if it starts
        /// elsewhere a free name such as "task001-0" is picked. The new branch is created at
        /// changesetId with the root branch's comment.
        /// </summary>
        static BranchInfo ExpandBranchInfo(
            RepId xlinkRepId,
            Xlink xlink,
            long changesetId,
            string brShortName,
            string brComment,
            bool bAllowBranchExpansion,
            IBranchHandler brHandler,
            IItemHandler itemHandler)
        {
            ChangesetInfo csInfo = itemHandler.GetChangesetInfo(xlinkRepId, changesetId);
            BranchInfo parentBrInfo = brHandler.GetBranchInfo(xlinkRepId, csInfo.BranchId);

            CmAssert.AssertIsNotNull(parentBrInfo, string.Format(
                "Failed to locate branch for changeset {0} on repository {1}",
                changesetId, xlink.RepSpec));

            if (IsValidBranchForXlink(xlink, parentBrInfo, brShortName))
                return parentBrInfo;

            string targetBranchName = GetTargetBranchName(parentBrInfo, brShortName);
            BranchInfo targetBranchInfo = brHandler.GetBranchInfoByName(xlinkRepId, targetBranchName);

            if (targetBranchInfo != null &&
                IsAlreadyExpandedBranch(xlinkRepId, targetBranchInfo, changesetId, itemHandler))
                return targetBranchInfo;

            // Without permission to expand, no branch is created and null is returned.
            if (!bAllowBranchExpansion)
                return null;

            if (targetBranchInfo != null)
                brShortName = GetValidName(xlinkRepId, parentBrInfo, brShortName, brHandler);

            BranchInfo newBranchInfo = new BranchInfo();
            newBranchInfo.ParentBranch = parentBrInfo.Id;
            newBranchInfo.Name = brShortName;
            newBranchInfo.Changeset = changesetId;
            newBranchInfo.Comment = brComment;
            newBranchInfo.RepId = xlinkRepId;

            return brHandler.CreateBranch(newBranchInfo);
        }

        /// <summary>
        /// Any expansion rules on the xlink rule out reusing the changeset's own branch.
        /// </summary>
        static bool IsValidBranchForXlink(
            Xlink xlink, BranchInfo targetLoadedBranch, string brShortName)
        {
            if ((xlink.ExpansionRules != null) && (xlink.ExpansionRules.Count > 0))
                return false;

            return GetBranchName(targetLoadedBranch.Name) == brShortName;
        }

        /// <summary>
        /// An existing branch counts as the expansion only if its base changeset is the loaded
        /// changeset.
        /// </summary>
        static bool IsAlreadyExpandedBranch(
            RepId repId, BranchInfo brInfo, long loadedCset,
            IItemHandler itemHandler)
        {
            ChangesetInfo parentCsetInfo =
                itemHandler.GetParentChangesetForBranch(repId, brInfo.Id);

            if (parentCsetInfo == null)
                return false;

            return loadedCset == parentCsetInfo.ChangesetId;
        }

        /// <summary>
        /// Adds "-0", "-1", and so on until no branch under loadedBranch has that name, e.g. with
        /// "/main/task001-0" taken the result is "task001-1".
        /// </summary>
        static string GetValidName(RepId repId,
            BranchInfo loadedBranch, string brShortName, IBranchHandler brHandler)
        {
            int counter = 0;
            string validBrShortName;
            BranchInfo targetBranch = null;

            do
            {
                validBrShortName = brShortName + "-" + (counter++);
                targetBranch = brHandler.GetBranchInfoByName(
                    repId, GetTargetBranchName(loadedBranch, validBrShortName));
            } while (targetBranch != null);

            return validBrShortName;
        }

        static string GetTargetBranchName(BranchInfo parent, string shortname)
        {
            return parent.Name + "/" + shortname;
        }

        static BranchInfo GetBranchInfo(
            RepositoryInfo repInfo, System.Guid br,
            bool bAllowBranchExpansion, IBranchHandler brHandler)
        {
            BranchInfo result = brHandler.GetBranchInfo(repInfo.Id, br);

            if (result == null & bAllowBranchExpansion)
            {
                throw new CmException("BR_NOT_FOUND",
                    new object[] { string.Format("{0}@{1}", br, repInfo.GetRepSpec()) });
            }

            return result;
        }

        /// <summary>
        /// With no updater the rule is not stored anywhere, and expansion is recomputed on later
        /// calls.
        /// </summary>
        static void UpdateExpansionRule(
            ExpansionRule rule, string xlinkCmPath, IExpansionRulesUpdater rulesUpdater)
        {
            if (rulesUpdater == null)
                return;

            rulesUpdater.UpdateExpansionRule(xlinkCmPath, rule);
        }

        /// <summary>
        /// "/main/task001" gives "task001". Names without a '/' or ending in one give an empty
        /// string.
        /// </summary>
        static string GetBranchName(string fullBranchName)
        {
            int index = fullBranchName.LastIndexOf("/");

            if (index == -1 || index + 1 == fullBranchName.Length)
                return string.Empty;

            return fullBranchName.Substring(index + 1);
        }
    }
}
