/*
 * Form model for adding a member. Member is required and labelled for the view, while Group has no
 * validation attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class AddMemberModel
    {
        #region Begin of class content generated from md

        [Required]
        [Display(Name = "Member name")]
        public string Member { get; set; }

        public string Group { get; set; }

        #endregion End of class content generated from md
    }
}
