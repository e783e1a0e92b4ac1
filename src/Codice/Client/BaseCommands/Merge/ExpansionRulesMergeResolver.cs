/*
 * Three-way merges xlink expansion rules from base, source and destination xlinks, either for a
 * writable-xlink merge conflict or for a game UI checkin. Each contributor's rules are indexed by
 * branch GUID in a MergeInfo. The working-branch rule is resolved first, then user-defined rules,
 * destination before source. AddRule removes every decided branch from all three dictionaries, so
 * later passes do not revisit it. When rules conflict, the first contributor's rule is kept and a
 * warning is logged.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge
{
    public static class ExpansionRulesMergeResolver
    {
        public static IList<ExpansionRule> MergeExpansionRulesFromWritableXlinkConflict(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            WritableXlinkConflict wConflict,
            BranchInfo workingBrInfo)
        {
            MergeInfo mergeInfo = GetMergeInfo(wConflict);
            LogInfo logInfo = GetLogInfo(parentRepSpec, xlinkRepSpec, xlinkPath);
            return MergeRules(
                mergeInfo,
                workingBrInfo == null ? Guid.Empty : workingBrInfo.GUID,
                logInfo);
        }

        public static IList<ExpansionRule> MergeExpansionRulesFromGameUiCheckin(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            Xlink baseXlink,
            Xlink editionXlink,
            Xlink headXlink)
        {
            MergeInfo mergeInfo = new MergeInfo();

            mergeInfo.BaseInfo = GetContributorInfo(baseXlink);
            mergeInfo.SrcInfo = GetContributorInfo(editionXlink);
            mergeInfo.DstInfo = GetContributorInfo(headXlink);

            LogInfo logInfo = GetLogInfo(parentRepSpec, xlinkRepSpec, xlinkPath);

            IList<ExpansionRule> rules = new List<ExpansionRule>();

            if (IsEmpty(mergeInfo))
                return rules;

            // In this path the head xlink's first non-user-defined rule is taken as is, with no
            // three-way merge, and stored as non-user-defined.
            AddRule(GetWorkingBranchRule(headXlink.ExpansionRules), false, rules, mergeInfo);

            MergeUserDefinedRules(mergeInfo, rules, logInfo);

            return rules;
        }

        /// <summary>
        /// Returns the first rule with bIsUserDefined false, or null when the list is null or has
        /// no such rule.
        /// </summary>
        static ExpansionRule GetWorkingBranchRule(IList<ExpansionRule> expansionRules)
        {
            if (expansionRules == null)
                return null;

            foreach (ExpansionRule expansionRule in expansionRules)
            {
                if (!expansionRule.bIsUserDefined)
                    return expansionRule;
            }

            return null;
        }

        /// <summary>
        /// Two rules match when they are the same reference or share both Branch and TargetBranch;
        /// no other fields are compared.
        /// </summary>
        static bool IsSameRule(ExpansionRule rule1, ExpansionRule rule2)
        {
            if (rule1 == rule2)
                return true;

            if (rule1 == null || rule2 == null)
                return false;

            if (rule1.TargetBranch != rule2.TargetBranch)
                return false;

            return (rule1.Branch == rule2.Branch);
        }

        static IList<ExpansionRule> MergeRules(
            MergeInfo info,
            Guid workingBranch,
            LogInfo logInfo)
        {
            IList<ExpansionRule> rules = new List<ExpansionRule>();

            if (IsEmpty(info))
                return rules;

            AddWorkingRule(info, rules, workingBranch, logInfo);

            MergeUserDefinedRules(info, rules, logInfo);

            return rules;
        }

        /// <summary>
        /// True only when all three contributors have no rules at all.
        /// </summary>
        static bool IsEmpty(MergeInfo info)
        {
            if (info.BaseInfo.RulesByBrGuid.Count > 0)
                return false;

            if (info.SrcInfo.RulesByBrGuid.Count > 0)
                return false;

            return info.DstInfo.RulesByBrGuid.Count == 0;
        }

        /// <summary>
        /// The destination pass runs first, so a branch found on both sides is merged with the
        /// destination rule as contributor1 and wins unresolved conflicts. AddRule then removes
        /// that branch, so the source pass skips it.
        /// </summary>
        static void MergeUserDefinedRules(
            MergeInfo info,
            IList<ExpansionRule> resultRules,
            LogInfo logInfo)
        {
            MergeContributorRules(
                info,
                resultRules,
                info.DstInfo.RulesByBrGuid,
                info.SrcInfo.RulesByBrGuid,
                logInfo);

            MergeContributorRules(
                info,
                resultRules,
                info.SrcInfo.RulesByBrGuid,
                info.DstInfo.RulesByBrGuid,
                logInfo);
        }

        static void MergeContributorRules(
            MergeInfo info,
            IList<ExpansionRule> resultRules,
            Dictionary<Guid, ExpansionRule> contributor1Rules,
            Dictionary<Guid, ExpansionRule> contributor2Rules,
            LogInfo logInfo)
        {
            // A copy of the values is iterated because AddRule removes entries from these same
            // dictionaries inside the loop. Changing a Dictionary while enumerating its Values
            // would throw InvalidOperationException.
            IList<ExpansionRule> retrievedRules1 = new List<ExpansionRule>(contributor1Rules.Values);

            foreach (ExpansionRule expansionRule1 in retrievedRules1)
            {
                // Rules not marked user-defined are left out of this pass.
                if (!expansionRule1.bIsUserDefined)
                    continue;

                ExpansionRule expansionRule2;

                if (!contributor2Rules.TryGetValue(expansionRule1.Branch, out expansionRule2))
                    expansionRule2 = null;

                ExpansionRule baseRule;

                if (!info.BaseInfo.RulesByBrGuid.TryGetValue(expansionRule1.Branch, out baseRule))
                    baseRule = null;

                ExpansionRule rule = MergeRule(
                    expansionRule1,
                    expansionRule2,
                    baseRule,
                    logInfo);

                AddRule(rule, true, resultRules, info);
            }
        }

        /// <summary>
        /// Standard three-way outcome. Example: base targets B, contributor1 B, contributor2 C, so
        /// the result is C, because only one side changed. A missing rule whose other side equals
        /// base returns null, meaning the deletion wins. Two sides that differ from base and from
        /// each other go to GetRuleForConflict.
        /// </summary>
        static ExpansionRule MergeRule(
            ExpansionRule contributor1Rule,
            ExpansionRule contributor2Rule,
            ExpansionRule baseRule,
            LogInfo logInfo)
        {
            if (contributor1Rule == null && contributor2Rule == null)
                return null;

            // With no base, a rule added on one side is kept. If both sides added one, identical
            // rules keep contributor1's and differing ones are a conflict.
            if (baseRule == null)
            {
                if (contributor1Rule == null)
                    return contributor2Rule;

                if (contributor2Rule == null)
                    return contributor1Rule;

                if (IsSameRule(contributor2Rule, contributor1Rule))
                    return contributor1Rule;

                return GetRuleForConflict(
                    contributor1Rule,
                    contributor2Rule,
                    logInfo);
            }

            // Contributor1 removed the rule: an unchanged contributor2 rule yields null, while a
            // changed one is kept.
            if (contributor1Rule == null)
            {
                if (IsSameRule(contributor2Rule, baseRule))
                    return null;

                return contributor2Rule;
            }

            if (contributor2Rule == null)
            {
                if (IsSameRule(contributor1Rule, baseRule))
                    return null;

                return contributor1Rule;
            }

            if (IsSameRule(contributor2Rule, contributor1Rule))
                return contributor1Rule;

            if (IsSameRule(contributor1Rule, baseRule))
                return contributor2Rule;

            if (IsSameRule(contributor2Rule, baseRule))
                return contributor1Rule;

            return GetRuleForConflict(contributor1Rule, contributor2Rule, logInfo);
        }

        static ExpansionRule GetRuleForConflict(
            ExpansionRule rule1,
            ExpansionRule rule2,
            LogInfo logInfo)
        {
            // When exactly one rule is user-defined, the other one wins. Otherwise contributor1's
            // rule is kept after a warning.
            if (rule1.bIsUserDefined != rule2.bIsUserDefined)
            {
                if (rule1.bIsUserDefined)
                    return rule2;

                return rule1;
            }

            LogConflict(rule1, rule2, logInfo);

            return rule1;
        }

        static void LogConflict(
            ExpansionRule cont1Rule,
            ExpansionRule cont2Rule,
            LogInfo logInfo)
        {
            mLog.WarnFormat(
                "On '{0}', the branch 'br:{1}@{4}'" +
                " has 2 expansion rules: 'br:{2}@{5}'" +
                " and 'br:{3}@{5}'." +
                " The current expansion branch ('br:{2}@{5}')" +
                " is preserved as valid expansion rule.",
                logInfo.XlinkPath,
                cont1Rule.Branch,
                cont1Rule.TargetBranch,
                cont2Rule.TargetBranch,
                logInfo.ParentRepSpec,
                logInfo.XlinkRepSpec);
        }

        /// <summary>
        /// The flag is changed on the result of Clone rather than on the rule passed in. The rule's
        /// branch is then removed from every contributor so no later pass adds another rule for it.
        /// </summary>
        static void AddRule(
            ExpansionRule rule,
            bool bIsUserDefined,
            IList<ExpansionRule> rules,
            MergeInfo info)
        {
            if (rule == null)
                return;

            if (rule.bIsUserDefined != bIsUserDefined)
            {
                rule = rule.Clone();
                rule.bIsUserDefined = bIsUserDefined;
            }

            info.BaseInfo.RulesByBrGuid.Remove(rule.Branch);
            info.SrcInfo.RulesByBrGuid.Remove(rule.Branch);
            info.DstInfo.RulesByBrGuid.Remove(rule.Branch);

            rules.Add(rule);
        }

        static void AddWorkingRule(
            MergeInfo info,
            IList<ExpansionRule> rules,
            Guid workingBranch,
            LogInfo logInfo)
        {
            // Guid.Empty means there is no working branch, so no working rule is added.
            if (workingBranch == Guid.Empty)
                return;

            ExpansionRule dstRule;

            if (!info.DstInfo.RulesByBrGuid.TryGetValue(workingBranch, out dstRule))
                dstRule = null;

            ExpansionRule srcRule;

            if (!info.SrcInfo.RulesByBrGuid.TryGetValue(workingBranch, out srcRule))
                srcRule = null;

            ExpansionRule baseRule;

            if (!info.BaseInfo.RulesByBrGuid.TryGetValue(workingBranch, out baseRule))
                baseRule = null;

            // Destination is passed as contributor1, so it wins an unresolved conflict for the
            // working branch.
            ExpansionRule rule = MergeRule(
                dstRule,
                srcRule,
                baseRule,
                logInfo);

            // If the merge yields null but base had a non-user-defined rule, that base rule is
            // kept so the working branch does not lose its expansion rule.
            if (rule == null && baseRule != null && !baseRule.bIsUserDefined)
                rule = baseRule;

            AddRule(rule, false, rules, info);
        }

        static MergeInfo GetMergeInfo(WritableXlinkConflict wConflict)
        {
            MergeInfo mergeInfo = new MergeInfo();

            mergeInfo.BaseInfo = GetContributorInfo(wConflict.Src.BaseXlink);
            mergeInfo.SrcInfo = GetContributorInfo(wConflict.Src.Xlink);
            // With no destination side, the base xlink stands in for the destination, so source
            // changes merge against an unchanged side.
            mergeInfo.DstInfo = GetContributorInfo(
                wConflict.Dst == null ?
                    wConflict.Src.BaseXlink : wConflict.Dst.Xlink);

            return mergeInfo;
        }

        static LogInfo GetLogInfo(RepositorySpec parentRepSpec, RepositorySpec xlinkRepSpec, string xlinkPath)
        {
            LogInfo logInfo = new LogInfo();

            logInfo.ParentRepSpec = parentRepSpec;
            logInfo.XlinkRepSpec = xlinkRepSpec;
            logInfo.XlinkPath = xlinkPath;

            return logInfo;
        }

        /// <summary>
        /// Null xlinks, null rule lists and empty rule lists all give an empty index. Among rules
        /// with the same Branch, the last one wins.
        /// </summary>
        static ContributorInfo GetContributorInfo(Xlink xlink)
        {
            ContributorInfo contributorInfo = new ContributorInfo();

            if (xlink == null)
                return contributorInfo;

            if (xlink.ExpansionRules == null)
                return contributorInfo;

            if (xlink.ExpansionRules.Count == 0)
                return contributorInfo;

            foreach (ExpansionRule expansionRule in xlink.ExpansionRules)
            {
                contributorInfo.RulesByBrGuid[expansionRule.Branch] = expansionRule;
            }

            return contributorInfo;
        }

        static readonly ILog mLog = LogManager.GetLogger("Merge");

        class MergeInfo
        {
            internal ContributorInfo BaseInfo;
            internal ContributorInfo SrcInfo;
            internal ContributorInfo DstInfo;
        }

        class LogInfo
        {
            internal RepositorySpec ParentRepSpec;
            internal RepositorySpec XlinkRepSpec;
            internal string XlinkPath;
        }

        class ContributorInfo
        {
            internal Dictionary<Guid, ExpansionRule> RulesByBrGuid =
                new Dictionary<Guid, ExpansionRule>();
        }
    }
}
