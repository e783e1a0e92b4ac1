/*
 * Form model for a custom plug type, validated like the mergebot form but also carrying a
 * PlugType. The display name, command and template file are required, and BotName limits which
 * characters the display name may hold.
 */
using System.ComponentModel.DataAnnotations;

using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Models
{
    public class CustomPlugTypeModel
    {
        /// <summary>
        /// Name has no attributes, so model validation never checks it.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Required here, so an empty name fails validation, as on the mergebot form.
        /// </summary>
        [Required]
        [Display(Name = "Give it a name (*)")]
        [BotName]
        public string DisplayName { get; set; }

        [Display(Name = "Enter a description")]
        public string Description { get; set; }

        /// <summary>
        /// Not marked Required; as a non-nullable enum it keeps the enum's default value when
        /// nothing is bound.
        /// </summary>
        [Display(Name = "Plug Type")]
        public PlugType Type { get; set; }

        [Required]
        [Display(Name = "Specify a command to start it (*)")]
        public string CommandLine { get; set; }

        [Required]
        [Display(Name = "Specify a config template file (*)")]
        public string TemplateFile {get;set;}
    }
}
