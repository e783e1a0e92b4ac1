/*
 * Form model for the MySql backend. It wraps the shared SqlConfigurationModel, which must be
 * present, and adds a range-checked IN clause limit, an unvalidated isolation level string and a
 * flag for temporary tables in memory.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class MySqlConfigurationModel
    {
        #region Begin of class content generated from md

        [Required]
        public SqlConfigurationModel SqlConfiguration { get; set; }

        [Display(Name = "IN clause limit")]
        [Range(0, 1000000000)]
        public int InClauseLimit { get; set; }

        [Display(Name = "Transaction isolation level")]
        public string TransactionIsolationLevel { get; set; }

        [Display(Name = "Temporary tables in memory")]
        public bool AllowTemporaryTablesInMemory { get; set; }

        #endregion End of class content generated from md
    }
}
