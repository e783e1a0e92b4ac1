using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// Form for a mergebot setup: its name and description plus the UI entries built from the
    /// type's template.
    /// </summary>
    public class MergebotConfigModel
    {
        [Required]
        [BotName]
        [Display(Name = "Give it a name (*)")]
        public string DisplayName { get; set; }

        [Display(Name = "Enter a description")]
        public string Description { get; set; }

        public bool IsRunning { get; set; }

        public List<object> ConfigurationFields { get; set; }
    }
}
