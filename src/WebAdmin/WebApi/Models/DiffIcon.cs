/*
 * Pairs a diff icon type, held as a string, with an integer position.
 */
namespace WebAdmin.WebApi.Models
{
    public class DiffIcon
    {
        public string DiffIconType { get; set; }
        public int Position { get; set; }
    }
}
