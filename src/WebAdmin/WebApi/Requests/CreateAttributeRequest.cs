/*
 * Request to create an attribute; both Name and Comment must be present.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    public class CreateAttributeRequest
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string Comment { get; set; }
    }
}
