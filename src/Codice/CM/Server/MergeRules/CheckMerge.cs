/*
 * Decides whether a merge from a source branch into a destination branch is allowed by a set of
 * configured merge rules, and returns a Result naming the first check that failed. CanTakePlace
 * first keeps only the rules that are non-null, enabled, whose repository pattern matches the
 * repository name and whose "to" matching selects the destination. It then runs each kept rule
 * through CheckRule in array order and stops at the first non-OK result. Branch selection combines
 * attribute lookups made through IMergeRuleOperations with wildcard name patterns that
 * NameMatchesPattern turns into anchored regular expressions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using Codice.CM.Common;

namespace Codice.CM.Server.MergeRules
{
    public static class CheckMerge
    {
        [System.Reflection.ObfuscationAttribute(Exclude = true)]
        public enum Result
        {
            /// <summary>
            /// OK is the only value that lets the merge proceed; each other value names the check
            /// that rejected it.
            /// </summary>
            OK = 0,
            NotReviewed = 1,
            NoMatch = 2,
            NotFromParent = 3,
            NotFromChildren = 4,
            NotInitializedCorrectly = 5
        }

        /// <summary>
        /// Checks a merge (src to dst) against given rules
        /// </summary>
        public static Result CanTakePlace(
            RepositoryInfo repInfo,
            BranchInfo src,
            BranchInfo dst,
            MergeRule[] rules,
            IMergeRuleOperations operations)
        {
            // A null repository, branch or operations object is reported as a result rather than
            // thrown; a null rules array, checked next, still allows the merge.
            if (repInfo == null ||
                src == null || dst == null ||
                operations == null)
            {
                // early exit for code robustness
                return Result.NotInitializedCorrectly;
            }

            // No rules means no restriction
            if (rules == null)
                return Result.OK;

            // Filter only rules by repo name with matching destination
            MergeRule[] rulesByRepoName = rules.Where(rule => rule != null && rule.IsEnabled &&
                    NameMatchesPattern(repInfo.Name, rule.RepositoriesPattern) &&
                    AppliesToBranch(dst, rule.MatchingTo, operations)).ToArray();

            // Rules are evaluated in their original array order, so when several rules reject a
            // merge, the one listed first decides which Result the caller sees.
            foreach (MergeRule rule in rulesByRepoName)
            {
                Result result = CheckRule(rule, src, dst, operations);

                if (result != Result.OK)
                    return result;
            }

            // Reached when no rule applied or every applied rule returned OK.
            return Result.OK;
        }

        /// <summary>
        /// Checks if a branch matches a MergeRule's matching
        /// </summary>
        public static bool AppliesToBranch(
            BranchInfo branch,
            MergeRule.Matching matching,
            IMergeRuleOperations operations)
        {
            // Attribute matching is tried first and short-circuits; name patterns are consulted
            // only when no attribute entry matched.
            if (AppliesByBranchAttribute(branch, matching.BranchAttributes, operations))
                return true;

            // Patterns are tried against the BranchName property and then against the last
            // '/'-separated segment of Name, e.g. Name "/main/task001" is also tested as
            // "task001".
            return AppliesByBranchName(branch.BranchName, matching.BranchNames) ||
                AppliesByBranchName(GetBranchShortName(branch.Name), matching.BranchNames);
        }

        /// <summary>
        /// Checks a merge against a MergeRule
        /// </summary>
        private static Result CheckRule(
            MergeRule mergeRule,
            BranchInfo src,
            BranchInfo dst,
            IMergeRuleOperations operations
            )
        {
            // Each rule type reads different inputs: the reviewed and restrict rules use the
            // rule's "from" matching, while the parent and children rules compare branch ids only.
            switch (mergeRule.Rule)
            {
                case MergeRule.RuleType.OnlyAllowMergesIfReviewed:
                    return OnlyAllowMergesIfReviewed(mergeRule.MatchingFrom, src, operations);
                case MergeRule.RuleType.RestrictMergesToBranch:
                    return RestrictMergesToBranch(mergeRule.MatchingFrom, src, operations);
                case MergeRule.RuleType.OnlyAllowMergesFromParent:
                    return OnlyAllowMergesFromParent(src, dst);
                case MergeRule.RuleType.OnlyAllowMergesFromChildren:
                    return OnlyAllowMergesFromChildren(src, dst);
                // A rule type without a case here never blocks a merge.
                default:
                    return Result.OK;
            }
        }

        /// <summary>
        /// Checks if the merge is allowed only if src is resolved in a codereview
        /// </summary>
        private static Result OnlyAllowMergesIfReviewed(
            MergeRule.Matching from,
            BranchInfo src,
            IMergeRuleOperations operations)
        {
            // The review requirement binds only sources selected by "from"; a missing "from" or a
            // non-matching source passes without asking for a review.
            if (from == null || !AppliesToBranch(src, from, operations))
                return Result.OK;

            // Only a resolved code review on the source branch, looked up by its id in its own
            // repository, satisfies this rule.
            if (!operations.HasResolvedCodeReview(src.Id, src.RepId))
                return Result.NotReviewed;

            return Result.OK;
        }

        /// <summary>
        /// Checks if the merge is allowed only if src matches the rule
        /// </summary>
        private static Result RestrictMergesToBranch(
            MergeRule.Matching from,
            BranchInfo src,
            IMergeRuleOperations operations)
        {
            // Unlike the review rule, a non-matching source is rejected here; only a missing
            // "from" leaves merges unrestricted.
            if (from == null)
                return Result.OK;

            if (!AppliesToBranch(src, from, operations))
                return Result.NoMatch;

            return Result.OK;
        }

        /// <summary>
        /// Checks if the merge is only allowed from the destination parent branch
        /// </summary>
        private static Result OnlyAllowMergesFromParent(BranchInfo src, BranchInfo dst)
        {
            // Passes only when the source is the destination's parent, i.e. dst.ParentBranchId
            // equals src.BranchId.
            if (dst.ParentBranchId != src.BranchId)
                return Result.NotFromParent;

            return Result.OK;
        }

        /// <summary>
        /// Checks if the merge is only allowed from the destination children branch
        /// </summary>
        private static Result OnlyAllowMergesFromChildren(BranchInfo src, BranchInfo dst)
        {
            // The mirror of the parent check: the destination must be the source's parent.
            if (src.ParentBranchId != dst.BranchId)
                return Result.NotFromChildren;

            return Result.OK;
        }

        private static string GetBranchShortName(string fullName)
        {
            // Names without '/' are already short and are returned unchanged.
            if (fullName.IndexOf('/') < 0)
                return fullName;

            string[] branchHierarchy = fullName.Split(new string[] { "/" },
                StringSplitOptions.None);

            if (branchHierarchy.Length == 0)
                return fullName;

            // Takes the final segment; for "/main/task001" the split gives "", "main", "task001",
            // so "task001" is returned.
            return branchHierarchy[branchHierarchy.Length - 1];
        }

        private static bool AppliesByBranchName(string branchName, string[] branchNamePatterns)
        {
            // A null or empty pattern list matches nothing, so the rule can then only select
            // branches by attribute.
            if (branchNamePatterns == null || branchNamePatterns.Length == 0)
                return false;

            // Any single matching pattern is enough.
            foreach (string pattern in branchNamePatterns)
            {
                if (NameMatchesPattern(branchName, pattern))
                    return true;
            }

            return false;
        }

        private static bool AppliesByBranchAttribute(
            BranchInfo branchInfo,
            MergeRule.Matching.AttributeMatching[] attributes,
            IMergeRuleOperations operations)
        {
            // No attribute entries means no attribute-based match, leaving the decision to name
            // patterns.
            if (attributes == null || attributes.Length == 0)
                return false;

            foreach (MergeRule.Matching.AttributeMatching aM in attributes)
            {
                // Malformed entries are skipped rather than ending the search, so later entries
                // can still match.
                if (aM == null || aM.AttributeName == null)
                    continue;

                // An attribute not defined in the branch's repository cannot match; it is checked
                // before asking for its applied value.
                if (!operations.AttributeExists(aM.AttributeName, branchInfo.RepId))
                    continue;

                string attrValue = operations.GetAppliedAttributeValue(
                     branchInfo.Id, aM.AttributeName, branchInfo.RepId);

                // A null value means the attribute is not applied to this branch, so this entry
                // does not match.
                if (attrValue == null)
                    continue;

                // An entry with no expected value matches any branch that carries the attribute at
                // all.
                if (string.IsNullOrEmpty(aM.AttributeValue))
                    return true;

                // Otherwise the applied value must equal the expected one exactly, compared
                // case-sensitively and ordinally.
                if (aM.AttributeValue == attrValue)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces the wildcards with regular expressions so that an asterisk
        /// matches any sequence of characters, and an optional leading slash is allowed
        /// </summary>
        private static bool NameMatchesPattern(string name, string pattern)
        {
            // A null pattern matches nothing; for the repository filter this means a rule without
            // a repositories pattern never applies.
            if (pattern == null)
                return false;

            // Each '*' is swapped for a marker so Regex.Escape leaves it alone, then the marker
            // becomes ".*"; every other character is matched literally.
            string expression = Regex.Escape(pattern.Replace("*", "@WILDCARD@"))
                .Replace("@WILDCARD@", ".*");

            if (!expression.StartsWith("/"))
                expression = string.Concat("/?", expression);

            // Anchoring forces a whole-name match, and without regex options the comparison is
            // case-sensitive.
            return Regex.IsMatch(name, string.Concat("^", expression, "$"));
        }
    }
}
