/*
 * Holds the change-storage form: the current backend, the target backend, and the connection
 * values and database path for the target. MigrateRepositories says whether existing repositories
 * move too. No field carries a validation attribute, so any combination posts as is.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class ChangeStorageViewModel
    {
        public Backend Backend { get; set; }

        public Backend TargetBackend { get; set; }

        [Display(Name = "Server")]
        public string Server { get; set; }

        [Display(Name = "User")]
        public string User { get; set; }

        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Connection string")]
        public string ConnectionString { get; set; }

        [Display(Name = "Database path")]
        public string DatabasePath { get; set; }

        [Display(Name = "Migrate existing repositories")]
        public bool MigrateRepositories { get; set; }
    }
}
