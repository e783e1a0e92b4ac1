/*
 * Form model for adding a group; its only field, Name, fails validation when left empty.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class AddGroupModel
    {
        #region Begin of class content generated from md

        [Required]
        [Display(Name = "Group name")]
        public string Name { get; set; }
        #endregion End of class content generated from md
    }
}
