/*
 * Decides whether line regions or single lines fall inside a viewport given by a first and a last
 * visible line, both inclusive. IsDifferenceRegionVisible applies such tests to a left/right pair
 * of regions, with a separate viewport for each pane.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public static class TextRegionChecker
    {
        /// <summary>
        /// A viewport with zero visible lines hides every region, whatever the line bounds say.
        /// </summary>
        public static bool IsRegionVisible(TextRegion textRegion, int visibleLinesCount, int firstVisibleLine, int lastVisibleLine)
        {
            if (visibleLinesCount == 0)
            {
                return false;
            }

            return IsRegionVisible(textRegion, firstVisibleLine, lastVisibleLine);
        }

        public static bool IsRegionVisible(TextRegion region, int firstVisibleLine, int lastVisibleLine)
        {
            //Differences after the scrollbar
            if (region.InitialLine < firstVisibleLine
                && region.EndLine < firstVisibleLine)
            {
                return false;
            }

            //Differences before the scrollbar
            if (region.InitialLine > lastVisibleLine
                && region.EndLine > lastVisibleLine)
            {
                return false;
            }

            return true;
        }

        public static bool IsLineVisible(int line, int firstVisibleLine, int lastVisibleLine)
        {
            //Line after the scrollbar
            if (line < firstVisibleLine)
            {
                return false;
            }

            // Line before the scrollbar
            if (line > lastVisibleLine)
            {
                return false;
            }

            return true;
        }

        public static bool IsDifferenceRegionVisible(
            TextRegion leftRegion, TextRegion rightRegion,
            int leftFirstVisibleLine, int leftLastVisibleLine,
            int rightFirstVisibleLine, int rightLastVisibleLine)
        {
            if (leftRegion.InitialLine == 0 && leftFirstVisibleLine == 0 ||
                rightRegion.InitialLine == 0 && rightFirstVisibleLine == 0)
            {
                return true;
            }

            if (leftRegion.InitialLine >= leftFirstVisibleLine && leftRegion.InitialLine <= leftLastVisibleLine)
            {
                return true;
            }

            if (rightRegion.InitialLine >= rightFirstVisibleLine && rightRegion.InitialLine <= rightLastVisibleLine)
            {
                return true;
            }

            if (leftRegion.EndLine >= leftFirstVisibleLine && leftRegion.EndLine <= leftLastVisibleLine)
            {
                return true;
            }

            if (rightRegion.EndLine >= rightFirstVisibleLine && rightRegion.EndLine <= rightLastVisibleLine)
            {
                return true;
            }

            if (leftRegion.InitialLine <= leftFirstVisibleLine && leftRegion.EndLine >= leftFirstVisibleLine)
            {
                return true;
            }

            if (rightRegion.InitialLine <= rightFirstVisibleLine && rightRegion.EndLine >= rightLastVisibleLine)
            {
                return true;
            }

            // For example, a left region ending at or before the left view's first line, paired
            // with a right region starting at or after the right view's last line, counts as
            // visible.
            if (leftRegion.EndLine <= leftFirstVisibleLine && rightRegion.InitialLine >= rightLastVisibleLine
                || leftRegion.InitialLine >= leftLastVisibleLine && rightRegion.EndLine <= rightFirstVisibleLine)
            {
                return true;
            }

            return false;
        }
    }
}
