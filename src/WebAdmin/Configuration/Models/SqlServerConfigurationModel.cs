/*
 * Form model for the SqlServerConfigurationModel settings. It embeds the shared
 * SqlConfigurationModel and adds a required database creation command and two optional collation
 * names. It also adds five row-count thresholds, each range-checked from 0 to 1000000000.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class SqlServerConfigurationModel
    {
        /// <summary>
        /// Default creation command text with @-prefixed placeholders for the database name, the
        /// data and log file paths, and the collation. These are plain text in the constant and
        /// must be replaced before the command can run.
        /// </summary>
        public const string DEFAULT_CREATION_COMMAND =
@"CREATE DATABASE @PlasticDatabase ON PRIMARY (
    NAME=@PlasticDatabase,
    FILENAME='@PlasticDefaultDatabaseFile',
    SIZE=10, FILEGROWTH=100
)
LOG ON (
    NAME=@PlasticDatabase_log,
    FILENAME='@PlasticDefaultLogFile',
    SIZE=10, FILEGROWTH=100
)
COLLATE @PlasticDefaultCollation";

        #region Begin of class content generated from md

        [Required]
        public SqlConfigurationModel SqlConfiguration { get; set; }

        [Display(Name = "Database creation command")]
        [Required]
        public string DatabaseCreationCommand { get; set; }

        [Display(Name = "Database collation")]
        public string DatabaseCollation { get; set; }

        [Display(Name = "Column collation")]
        public string ColumnCollation { get; set; }

        [Display(Name = "IN clause limit")]
        [Range(0, 1000000000)]
        public int InClauseLimit { get; set; }

        [Display(Name = "BULK insert min rows")]
        [Range(0, 1000000000)]
        public int BulkInsertMinRows { get; set; }

        [Display(Name = "Temp table min rows for select")]
        [Range(0, 1000000000)]
        public int TempTableMinRowsForSelect { get; set; }

        [Display(Name = "Bulk copy lock table min rows")]
        [Range(0, 1000000000)]
        public int BulkCopyLockTableMinRows { get; set; }

        [Display(Name = "Max rows for multi-row insert")]
        [Range(0, 1000000000)]
        public int MaxRowsForMultiRowInsert { get; set; }

        #endregion End of class content generated from md
    }
}
