/*
 * Holds lock rules as one global entry and a list of per-repository entries of the same type,
 * together with the repository names offered for new entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class LockRulesModel
    {
        public RepositoryLockRuleModel GlobalRules { get; set; }
        public List<RepositoryLockRuleModel> RepositoryRules { get; set; }
        public List<string> AvailableRepositories { get; set; }
    }

    public class RepositoryLockRuleModel
    {
        [Required]
        [Display(Name = "Repository name")]
        public string RepositoryName { get; set; }

        [Display(Name = "Rules")]
        public string Rules { get; set; }

        /// <summary>
        /// Marks an entry the user removed, so it can still be posted and then dropped.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
