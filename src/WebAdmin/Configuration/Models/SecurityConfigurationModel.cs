/*
 * Form model for the required console password and the server admin name. IsAllUsersAdmin reports
 * whether the admin field holds the exact, case-sensitive marker ALL_USERS.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class SecurityConfigurationModel
    {
        #region Begin of class content generated from md

        [Display(Name = "Administration console password")]
        [Required]
        public string Password { get; set; }

        [Display(Name = "Plastic SCM server admin")]
        public string ServerAdmin { get; set; }

        public bool IsAllUsersAdmin()
        {
            return ServerAdmin == "ALL_USERS";
        }

        #endregion End of class content generated from md
    }
}
