using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.DevOps.Models
{
    /// <summary>
    /// Form for a plug setup: its name, connection API key, start flag and the UI entries built
    /// from the plug type's template.
    /// </summary>
    public class PlugConfigModel
    {
        [Required]
        [BotName]
        [Display(Name = "Give it a name (*)")]
        public string DisplayName { get; set; }

        [Display(Name = "API key")]
        public string ApiKey { get; set; }

        [Display(Name = "Start automatically")]
        public bool StartAutomatically { get; set; }

        public List<object> ConfigurationFields { get; set; }
    }
}
