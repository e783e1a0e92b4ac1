/*
 * Form model for renaming a group. OldName has no validation attribute, while NewName is required.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class EditGroupModel
    {
        #region Begin of class content generated from md

        public string OldName { get; set; }

        [Required]
        [Display(Name = "New group name")]
        public string NewName { get; set; }

        #endregion End of class content generated from md
    }
}
