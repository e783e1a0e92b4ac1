/*
 * Form model for an API key assigned to a user. Key, description and user are all required, and
 * each has a DisplayName label.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Models
{
    public class UserApiKey
    {
        [DisplayName("API Key")]
        [Required]
        public string Key { get; set; }

        [DisplayName("Description")]
        [Required]
        public string Description { get; set; }

        [DisplayName("User")]
        [Required]
        public string User { get; set; }

    }
}
