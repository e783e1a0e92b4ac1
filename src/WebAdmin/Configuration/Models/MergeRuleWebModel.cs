/*
 * Form model for one merge rule. It holds whether the rule is enabled, which repositories it
 * applies to, which RuleType strategy it uses, and two Matching blocks, MatchingTo and
 * MatchingFrom. Each Matching selects branches by names or by attribute conditions. Display names
 * on the enum members and properties supply the form labels.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class MergeRuleWebModel
    {
        public class Matching
        {
            /// <summary>
            /// BranchNames passes when it is non-empty, or when BranchAttributes is not null. An
            /// empty array counts as present, because the attribute only tests strings for
            /// emptiness.
            /// </summary>
            [RequiredIfOtherNotPresent(
                "BranchAttributes",
                ErrorMessage = "If the 'branch names' field is left empty, you must specify at least one attribute rule to do the matching"
                )]
            [Display(Name = "Match these branch names")]
            public string BranchNames { get; set; }

            [Display(Name = "Branches with attribute")]
            public AttributeMatching[] BranchAttributes { get; set; }

            #region Begin of class content generated from md

            /// <summary>
            /// Empty is one shared static instance: its BranchNames is an empty string and its
            /// attribute array has length zero. Setting its properties changes them for every user
            /// of Empty.
            /// </summary>
            public static readonly Matching Empty = new Matching()
            {
                BranchNames = String.Empty,
                BranchAttributes = new AttributeMatching[0]
            };

            /// <summary>
            /// One attribute condition: AttributeName is required, and AttributeValue may be left
            /// empty.
            /// </summary>
            public class AttributeMatching
            {
                [Required]
                [Display(Name = "Attribute:")]
                public string AttributeName { get; set; }

                [Display(Name = "Value:")]
                public string AttributeValue { get; set; }
            }

            #endregion End of class content generated from md
        }

        #region Begin of class content generated from md

        public enum RuleType
        {
            [Display(Name = "Only allow merges if reviewed")]
            OnlyAllowMergesIfReviewed,
            [Display(Name = "Restrict merges to branch")]
            RestrictMergesToBranch,
            [Display(Name = "Only allow merges from parent")]
            OnlyAllowMergesFromParent,
            [Display(Name = "Only allow merges from children")]
            OnlyAllowMergesFromChildren,
        }

        [Display(Name = "Enabled")]
        public bool IsEnabled { get; set; }

        [Required]
        [Display(Name = "Repositories pattern")]
        public string RepositoriesPattern { get; set; }

        [Required]
        [Display(Name = "Rule strategy")]
        public RuleType Rule { get; set; }

        /// <summary>
        /// Required on MatchingTo and MatchingFrom only demands that the objects are present. The
        /// attributes on their own properties are checked when validation reaches into them.
        /// </summary>
        [Required]
        public Matching MatchingTo { get; set; }

        [Required]
        public Matching MatchingFrom { get; set; }

        #endregion End of class content generated from md
    }
}
