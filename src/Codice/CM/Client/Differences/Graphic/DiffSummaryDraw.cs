/*
 * One summary mark: a top line, an exclusive bottom line and a color, all in mapped view lines.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffSummaryDraw
    {
        public int TopLine;
        public int BottomLine;
        public ArgbColor Color;

        public DiffSummaryDraw(int top, int bottom, ArgbColor color)
        {
            TopLine = top;
            BottomLine = bottom;
            Color = color;
        }
    }
}
