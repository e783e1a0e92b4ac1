/*
 * Carries the audit log level and log file path that the audit settings form edits.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class AuditConfigurationModel
    {
        [Display(Name = "Audit log level")]
        public AuditLevel Level { get; set; }

        [Display(Name = "Audit log file")]
        public string LogFile { get; set; }
    }
}
