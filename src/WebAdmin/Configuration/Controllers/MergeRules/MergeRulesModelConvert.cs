/*
 * Extension methods that convert merge rules between the server's MergeRule type and the web
 * model, in both directions. Null arrays stay null and null elements are dropped. A null Matching
 * on the server side maps to the web model's Matching.Empty, and Empty maps back to null. Branch
 * name arrays travel as one comma-separated string. Names containing a space or comma are wrapped
 * in double quotes so that CommaSeparatedListToArray can split them back.
 */
using System.Linq;

namespace WebAdmin.Configuration.Controllers.MergeRules
{
    public static class MergeRulesModelConvert
    {
        public static WebAdmin.Configuration.Models.MergeRuleWebModel[] ToWebModel(this Codice.CM.Server.MergeRules.MergeRule[] mergeRules)
        {
            if (mergeRules == null)
            {
                return null;
            }

            System.Collections.Generic.List<WebAdmin.Configuration.Models.MergeRuleWebModel> webModels =
                new System.Collections.Generic.List<WebAdmin.Configuration.Models.MergeRuleWebModel>();

            for (int i = 0; i < mergeRules.Length; i++)
            {
                // Null entries are skipped, so the result can be shorter than the input.
                if (mergeRules[i] != null)
                {
                    webModels.Add(MergeRuleTypeToWebModel(mergeRules[i]));
                }
            }

            return webModels.ToArray();
        }

        public static Codice.CM.Server.MergeRules.MergeRule[] ToMergeRule(this WebAdmin.Configuration.Models.MergeRuleWebModel[] webModels)
        {
            if (webModels == null)
            {
                return null;
            }

            System.Collections.Generic.List<Codice.CM.Server.MergeRules.MergeRule> mergeRules =
                new System.Collections.Generic.List<Codice.CM.Server.MergeRules.MergeRule>();

            for (int i = 0; i < webModels.Length; i++)
            {
                if (webModels[i] != null)
                {
                    mergeRules.Add(WebModelTypeToMergeRule(webModels[i]));
                }
            }

            return mergeRules.ToArray();
        }

        static WebAdmin.Configuration.Models.MergeRuleWebModel MergeRuleTypeToWebModel(Codice.CM.Server.MergeRules.MergeRule rule)
        {
            if (rule == null)
            {
                return null;
            }

            // Rule is cast by numeric value between the two RuleType enums, so their members must
            // keep the same underlying numbers.
            return new WebAdmin.Configuration.Models.MergeRuleWebModel()
            {
                IsEnabled = rule.IsEnabled,
                RepositoriesPattern = rule.RepositoriesPattern,
                Rule = (WebAdmin.Configuration.Models.MergeRuleWebModel.RuleType)rule.Rule,
                MatchingFrom = MergeRuleMatchingToWebModel(rule.MatchingFrom),
                MatchingTo = MergeRuleMatchingToWebModel(rule.MatchingTo)
            };
        }

        static Codice.CM.Server.MergeRules.MergeRule WebModelTypeToMergeRule(WebAdmin.Configuration.Models.MergeRuleWebModel model)
        {
            if (model == null)
            {
                return null;
            }

            return new Codice.CM.Server.MergeRules.MergeRule()
            {
                IsEnabled = model.IsEnabled,
                RepositoriesPattern = model.RepositoriesPattern,
                Rule = (Codice.CM.Server.MergeRules.MergeRule.RuleType)model.Rule,
                MatchingFrom = WebModelMatchingToMergeRule(model.MatchingFrom),
                MatchingTo = WebModelMatchingToMergeRule(model.MatchingTo)
            };
        }

        static WebAdmin.Configuration.Models.MergeRuleWebModel.Matching MergeRuleMatchingToWebModel(
            Codice.CM.Server.MergeRules.MergeRule.Matching matching)
        {
            if (matching == null)
            {
                // A missing matching becomes the shared Empty instance, which
                // WebModelMatchingToMergeRule maps back to null.
                return WebAdmin.Configuration.Models.MergeRuleWebModel.Matching.Empty;
            }

            WebAdmin.Configuration.Models.MergeRuleWebModel.Matching webModel =
                new WebAdmin.Configuration.Models.MergeRuleWebModel.Matching();

            webModel.BranchNames = ArrayToCommaSeparatedList(matching.BranchNames);
            
            // Attributes that are null or have no name are dropped. A null attribute array stays
            // null.
            webModel.BranchAttributes = matching.BranchAttributes == null ? null :
                matching.BranchAttributes
                .Where(brAtrr => brAtrr != null && !string.IsNullOrEmpty(brAtrr.AttributeName))
                .Select(brAttr =>
                {
                    return new WebAdmin.Configuration.Models.MergeRuleWebModel.Matching.AttributeMatching()
                    {
                        AttributeName = brAttr.AttributeName,
                        AttributeValue = brAttr.AttributeValue
                    };
                }).ToArray();

            return webModel;
        }

        static Codice.CM.Server.MergeRules.MergeRule.Matching WebModelMatchingToMergeRule(
            WebAdmin.Configuration.Models.MergeRuleWebModel.Matching matching)
        {
            // Null or the Empty sentinel means the rule has no matching on this side.
            if (matching == null ||
                matching == WebAdmin.Configuration.Models.MergeRuleWebModel.Matching.Empty)
            {
                return null;
            }

            Codice.CM.Server.MergeRules.MergeRule.Matching m =
                new Codice.CM.Server.MergeRules.MergeRule.Matching();

            m.BranchNames = CommaSeparatedListToArray(matching.BranchNames);

            m.BranchAttributes = matching.BranchAttributes == null ? null :
                matching.BranchAttributes
                .Where(brAttr => brAttr != null && !string.IsNullOrEmpty(brAttr.AttributeName))
                .Select(brAttr =>
                {
                    return new Codice.CM.Server.MergeRules.MergeRule.Matching.AttributeMatching()
                    {
                        AttributeName = brAttr.AttributeName,
                        AttributeValue = brAttr.AttributeValue
                    };
                }).ToArray();

            return m;
        }

        public static string ArrayToCommaSeparatedList(string[] arr)
        {
            // Null stays null and an empty array becomes "", so the reverse conversion can tell
            // the two apart.
            if (arr == null)
            {
                return null;
            }

            if (arr.Length == 0)
            {
                return string.Empty;
            }

            // Empty names are dropped and the rest joined with ", ". Example: ["main", "my
            // branch", "a,b"] gives main, "my branch", "a,b".
            return string.Join(", ", arr.Where(name => !string.IsNullOrEmpty(name))
                .Select(name => GetStringForCommaSeparatedList(name)));
        }

        public static string[] CommaSeparatedListToArray(string str)
        {
            if (str == null)
            {
                return null;
            }

            if (str == string.Empty)
            {
                return new string[0];
            }

            // Each match is either a double-quoted run, which may contain commas and spaces, or a
            // run of characters that are neither comma nor space. The separators between matches
            // are skipped. Example: main, "my branch" gives ["main", "my branch"].
            System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex("(?<value>\"[^\"]*\"|[^, ]+)");

            // Wrapping quotes are removed and empty results dropped, so a bare "" in the input
            // yields no entry.
            return regEx.Matches(str).Cast<System.Text.RegularExpressions.Match>()
                 .Select(match => RemoveWrappingQuotes(match.Groups["value"].Value.Trim()))
                 .Where(name => !string.IsNullOrEmpty(name))
                 .ToArray();
        }

        static string GetStringForCommaSeparatedList(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            // Only space and comma trigger quoting, the same characters the split regex treats as
            // separators.
            if (str.IndexOf(' ') != -1 || str.IndexOf(',') != -1)
            {
                return string.Format("\"{0}\"", str); 
            }

            return str;
        }

        static string RemoveWrappingQuotes(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            // Quotes are stripped only when the string both starts and ends with one. "x y"
            // becomes x y, while a"b stays unchanged.
            if (str.IndexOf('\"') == 0 && str.LastIndexOf('\"') == str.Length - 1)
            {
                str = str.Substring(1);
                str = str.Substring(0, str.Length - 1);
            }

            return str;
        }
    }
}
