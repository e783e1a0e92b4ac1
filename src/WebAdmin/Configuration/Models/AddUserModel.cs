/*
 * Form model for creating a user. Name and Password both carry Required, so model validation fails
 * unless both are filled in.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class AddUserModel
    {
        #region Begin of class content generated from md

        [Required]
        [Display(Name = "User name")]
        public string Name { get; set; }

        [Required]
        [Display(Name = "Password")]
        public string Password { get; set; }

        #endregion End of class content generated from md
    }
}
