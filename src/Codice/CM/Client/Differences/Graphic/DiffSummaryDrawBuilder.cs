/*
 * Converts the left and right colored regions into summary marks by mapping their line numbers
 * through each side's virtual line mapping. Left marks come first, then right, each in region
 * order.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class DiffSummaryDrawBuilder
    {
        public static List<DiffSummaryDraw> BuildSummaryDraws(
            List<ColorTextRegion> leftRegions, List<int> leftMapping,
            List<ColorTextRegion> rightRegions, List<int> rightMapping)
        {
            List<DiffSummaryDraw> diffLinesSummary = new List<DiffSummaryDraw>();

            diffLinesSummary.AddRange(
                BuildForDiffRegions(leftRegions, new VirtualMappingIndex(leftMapping)));

            diffLinesSummary.AddRange(
                BuildForDiffRegions(rightRegions, new VirtualMappingIndex(rightMapping)));

            return diffLinesSummary;
        }

        static List<DiffSummaryDraw> BuildForDiffRegions(
            List<ColorTextRegion> regions, VirtualMappingIndex index)
        {
            List<DiffSummaryDraw> result = new List<DiffSummaryDraw>();

            foreach (ColorTextRegion changeSection in regions)
            {
                // EndLine is exclusive, so a region whose InitialLine equals EndLine has no lines
                // and draws nothing.
                if (changeSection.InitialLine == changeSection.EndLine)
                    continue;

                int topIndex = index.GetLineIndex(changeSection.InitialLine);
                int bottomIndex = index.GetLineIndex(changeSection.EndLine - 1) + 1;

                DiffSummaryDraw diffLineSummary =
                  new DiffSummaryDraw(topIndex, bottomIndex, changeSection.Color);

                // A negative mapped index drops the region.
                if (diffLineSummary.TopLine < 0 || diffLineSummary.BottomLine < 0)
                    continue;

                result.Add(diffLineSummary);
            }

            return result;
        }
    }
}
