/*
 * A column range from InitialColumn to EndColumn, with its colour.
 */
namespace WebAdmin.WebApi.Models
{
    public class InsideLineTextRegion
    {
        public int InitialColumn { get; set; }
        public int EndColumn { get; set; }
        public RgbColor Color { get; set; }
    }
}
