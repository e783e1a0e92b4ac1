/*
 * Removes a leading "$workspace" tag from a filter rule and keeps a leading "!": "$workspace/a"
 * becomes "/a", and "!$workspace/a" becomes "!/a". Rules shorter than the tag, or without the tag
 * in that position, come back unchanged.
 */
namespace Codice.Client.BaseCommands.Filters
{
    public static class CloakedRuleCleaner
    {
        public static string CleanCloakedRule(string rule)
        {
            if (rule.Length < CLOAKED_RULE_TAG.Length)
                return rule;

            if (rule[0] == IGNORED_RULE_TAG)
            {
                // "!$workspace" with nothing after it is returned as is, not reduced to "!".
                if (rule.Length <= CLOAKED_RULE_TAG.Length)
                    return rule;

                // The search covers exactly tag-length characters starting at index 1, so it
                // returns 1 only when the tag directly follows "!".
                if (rule.IndexOf(CLOAKED_RULE_TAG, 1, CLOAKED_RULE_TAG.Length) == 1)
                    return IGNORED_RULE_TAG + rule.Substring(1 + CLOAKED_RULE_TAG.Length);

                return rule;
            }

            // "$workspace" alone reaches this point and becomes the empty string.
            if (rule.StartsWith(CLOAKED_RULE_TAG))
                return rule.Substring(CLOAKED_RULE_TAG.Length);

            return rule;
        }

        const char IGNORED_RULE_TAG = '!';
        const string CLOAKED_RULE_TAG = "$workspace";
    }
}
