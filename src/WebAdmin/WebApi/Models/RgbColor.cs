/*
 * Colour held as four separate int components named A, R, G and B.
 */
namespace WebAdmin.WebApi.Models
{

    public class RgbColor
    {
        public int A { get; set; }
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
    }
}
