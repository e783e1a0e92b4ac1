/*
 * Maintains a list of expansion rules. It checks whether an equal rule is present and installs a
 * working rule after dropping the rules that rule displaces.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    public static class WorkingExpansionRuleSetter
    {
        /// <summary>
        /// Rules are equal when Branch, TargetBranch and bIsUserDefined all match. A null list
        /// holds no rules.
        /// </summary>
        public static bool ContainsExpansionRule(
            IList<ExpansionRule> currentRules,
            ExpansionRule newRule)
        {
            if (currentRules == null)
                return false;

            foreach(ExpansionRule rule in currentRules)
            {
                if (rule.Branch != newRule.Branch)
                    continue;

                if (rule.TargetBranch != newRule.TargetBranch)
                    continue;

                if (rule.bIsUserDefined != newRule.bIsUserDefined)
                    continue;

                return true;
            }

            return false;
        }

        public static IList<ExpansionRule> SetWorkingExpansionRule(
            IList<ExpansionRule> rules,
            ExpansionRule workingRule)
        {
            if (rules == null)
                rules = new List<ExpansionRule>();

            // Walks backwards so that RemoveAt keeps the remaining indices valid. Every rule that
            // is not user-defined, and any user-defined rule for the same Branch, is removed
            // before the working rule is appended. A list passed in is changed in place.
            for (int i = rules.Count - 1; i >= 0; i--)
            {
                ExpansionRule ruleInList = rules[i];

                if (!ruleInList.bIsUserDefined)
                {
                    rules.RemoveAt(i);
                    continue;
                }

                if (ruleInList.Branch == workingRule.Branch)
                    rules.RemoveAt(i);
            }

            rules.Add(workingRule);

            return rules;
        }
    }
}
