/*
 * Form model for editing a user. Only NewName is required, so OldName and Password may be posted
 * empty without failing model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class EditUserModel
    {
        #region Begin of class content generated from md
        public string OldName { get; set; }

        [Required]
        [Display(Name = "New user name")]
        public string NewName { get; set; }

        public string Password { get; set; }
        #endregion End of class content generated from md
    }
}
