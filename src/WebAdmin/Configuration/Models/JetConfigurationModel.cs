/*
 * Form model for the Jet backend settings. BasePath is required, and BlobMaxSize and
 * MaxCachedTrees are limited by Range attributes that model validation checks on post.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class JetConfigurationModel
    {
        #region Begin of class content generated from md

        [Display(Name = "Data files base path")]
        [Required]
        public string BasePath { get; set; }

        [Display(Name = "Max size of blob files (GB)")]
        [Range(0, 17000000000)]
        public int BlobMaxSize { get; set; }

        [Display(Name = "Max cached trees")]
        [Range(1, 1000)]
        public int MaxCachedTrees { get; set; }

        #endregion End of class content generated from md
    }
}
