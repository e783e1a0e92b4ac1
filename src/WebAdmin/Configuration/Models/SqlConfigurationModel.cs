/*
 * Settings shared by the backend models that embed it: the Backend value, a connection string or
 * database path, and numeric limits that Range checks on post.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class SqlConfigurationModel
    {
        #region Begin of class content generated from md

        public Backend Backend { get; set; }

        [Display(Name = "Connection string")]
        public string ConnectionString { get; set; }

        [Display(Name = "Database path")]
        public string DatabasePath { get; set; }

        [Display(Name = "Max cached trees")]
        [Range(1, 1000)]
        public int MaxCachedTrees { get; set; }

        /// <summary>
        /// CommandTimeout is nullable, and Range passes null, so leaving it empty is valid; a
        /// filled value must be between 0 and 1000000.
        /// </summary>
        [Display(Name = "Command timeout (seconds)")]
        [Range(0, 1000000)]
        public int? CommandTimeout { get; set; }

        [Display(Name = "Comment limit")]
        [Range(0, 50000)]
        public int CommentLimit { get; set; }

        /// <summary>
        /// The long type lets this limit exceed the int range, up to five billion.
        /// </summary>
        [Display(Name = "Tree revisions single read limit")]
        [Range(1, 5000000000)]
        public long TreeRevisionsSingleReadLimit { get; set; }

        #endregion End of class content generated from md
    }
}
