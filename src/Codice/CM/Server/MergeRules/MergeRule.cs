/*
 * Holds one merge rule as read from JSON: the rule type, whether it is enabled, a repository name
 * pattern, and "to" and "from" matchings that select destination and source branches. A Matching
 * selects branches by name patterns and by attribute entries, where an entry with an empty value
 * stands for any value. The JSON property names and the snake_case rule strings come from the
 * attributes on each member.
 */
using System.Reflection;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.MergeRules
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public class MergeRule
    {
        /// <summary>
        /// StringEnumConverter makes the JSON form of each rule type the EnumMember string shown on
        /// it rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum RuleType
        {
            [EnumMember(Value = "only_allow_merges_if_reviewed")]
            OnlyAllowMergesIfReviewed,

            [EnumMember(Value = "restrict_merges_to_branch")]
            RestrictMergesToBranch,
            [EnumMember(Value = "only_allow_merges_from_parent")]
            OnlyAllowMergesFromParent,
            [EnumMember(Value = "only_allow_merges_from_children")]
            OnlyAllowMergesFromChildren
        }

        /// <summary>
        /// A branch is selected when any attribute entry or any name pattern applies; both arrays
        /// may be absent.
        /// </summary>
        public class Matching
        {
            [JsonProperty("branchNames")]
            public string[] BranchNames { get; set; }

            [JsonProperty("branchesWithAttribute")]
            public AttributeMatching[] BranchAttributes { get; set; }

            /// <summary>
            /// AttributeValue may be left empty to mean that the attribute only has to be applied,
            /// whatever its value.
            /// </summary>
            public class AttributeMatching
            {
                [JsonProperty("attribute")]
                public string AttributeName { get; set; }

                [JsonProperty("value")]
                public string AttributeValue { get; set; }
            }
        }

        /// <summary>
        /// Disabled rules are dropped before any matching is done.
        /// </summary>
        [JsonProperty("enabled")]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// A single wildcard pattern matched against the repository name.
        /// </summary>
        [JsonProperty("repositories")]
        public string RepositoriesPattern { get; set; }

        [JsonProperty("rule")]
        public RuleType Rule { get; set; }

        [JsonProperty("to")]
        public Matching MatchingTo { get; set; }

        [JsonProperty("from")]
        public Matching MatchingFrom { get; set; }
    }
}
