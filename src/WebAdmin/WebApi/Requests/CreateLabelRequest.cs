/*
 * Request to create a label on a changeset. Changeset must be between 0 and int.MaxValue, and
 * Comment is optional.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.WebApi.Requests
{
    public class CreateLabelRequest
    {
        [Required]
        public string Name { get; set; }

        [Range(0, int.MaxValue)]
        [Required]
        public int Changeset { get; set; }

        public string Comment { get; set; }
    }
}
