/*
 * Runs a two-way text diff and turns it into what the diff panes draw. CalculateDifferences and
 * GenerateDifferencesBlock wrap FileDiff calls with timing logs. GenerateDrawingInfo takes the
 * resulting blocks and both files and builds the aligned virtual-line mapping, one colored region
 * per block on each side, and the in-line spans. Each step's output is the next step's input:
 * differences, then blocks, then drawing info.
 */
using System;
using System.Collections;

using Codice.LogWrapper;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class TextDiffInfoCalculator
    {
        public static DiffCollection CalculateDifferences(
            IDiffComparable left, IDiffComparable right,
            ComparisonMethodTypes comparisonMethod)
        {
            int t0 = Environment.TickCount;

            DiffCollection result =
                FileDiff.CalculateTextDifferences(left, right, comparisonMethod);

            mLog.InfoFormat(
                "FileDiff.CalculateTextDifferences: {0} ms ",
                Environment.TickCount - t0);

            return result;
        }

        /// <summary>
        /// Null differences give an empty list without calling FileDiff.
        /// </summary>
        public static ArrayList GenerateDifferencesBlock(DiffCollection differences)
        {
            if (differences == null)
            {
                return new ArrayList();
            }

            int t0 = Environment.TickCount;

            ArrayList result = FileDiff.GenerateDifferencesBlock(differences);

            mLog.InfoFormat(
                "FileDiff.GenerateDifferencesBlock: {0} ms ",
                Environment.TickCount - t0);

            return result;
        }

        /// <summary>
        /// Walks the blocks in order, keeping firstLine1 and firstLine2 as the last line number
        /// written to each side's mapping. Before each block it writes the unchanged lines to both
        /// sides, then writes one entry per item to each side, with 0 on the side that lacks the
        /// line. This way both mappings grow by the same amount at every step.
        /// </summary>
        public static DiffDrawingInfo GenerateDrawingInfo(
            ArrayList differencesBlocks, IDiffComparable leftFile, IDiffComparable rightFile,
            ArgbColor leftTextBoxColor, ArgbColor rightTextBoxColor)
        {
            VirtualLinesMapping mapping = new VirtualLinesMapping();
            DiffRegions diffRegions = new DiffRegions();
            DiffInsideLineRegions insideLineRegions = new DiffInsideLineRegions();

            ArgbColor diffLeftColor = ColorConfiguration.GetDiffColor(leftTextBoxColor);
            ArgbColor insideDiffLeftColor = ColorConfiguration.GetInsideDiffColor(diffLeftColor);

            ArgbColor diffRightColor = ColorConfiguration.GetDiffColor(rightTextBoxColor);
            ArgbColor insideDiffRightColor = ColorConfiguration.GetInsideDiffColor(diffRightColor);

            int firstLine1 = 0, firstLine2 = 0;
            int fin1 = 0, fin2 = 0;
            int noChangedLines = 0;
            if (differencesBlocks != null)
            {
                foreach (DifferencesBlock diffBlock in differencesBlocks)
                {
                    noChangedLines = diffBlock.InitialBasePosition - 1 - firstLine1;
                    DifferenceType diffType = diffBlock.Differences[0].DiffType;
                    if (diffType.Equals(DifferenceType.Added))
                    {
                        noChangedLines++;
                    }

                    // Both sides receive the same count, and each return value is that side's last
                    // written line number.
                    firstLine1 = MappingUtils.AddLinesToMapping(mapping.Left, firstLine1, noChangedLines);
                    firstLine2 = MappingUtils.AddLinesToMapping(mapping.Right, firstLine2, noChangedLines);
                    fin1 = firstLine1;
                    fin2 = firstLine2;

                    foreach (ItemDiff dif in diffBlock.Differences)
                    {
                        switch (dif.DiffType)
                        {
                            // An Added line exists only on the right: the left gets a 0 padding
                            // entry and the whole new line is colored. Positions are reduced by
                            // one before being used as span keys.
                            case DifferenceType.Added:
                                mapping.Right.Add(++fin2);
                                mapping.Left.Add(0);

                                RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                                    insideLineRegions.Right,
                                    rightFile,
                                    insideDiffRightColor,
                                    dif.ComparePosition - 1,
                                    (IDiffLine)dif.NewData);
                                break;
                            // A Replaced line exists on both sides and gets word-level spans from
                            // the item's inner differences.
                            case DifferenceType.Replaced:
                                mapping.Left.Add(++fin1);
                                mapping.Right.Add(++fin2);

                                RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                                    insideLineRegions,
                                    leftFile,
                                    rightFile,
                                    insideDiffLeftColor,
                                    insideDiffRightColor,
                                    dif.DifferencesInsideDiff,
                                    dif.BasePosition - 1,
                                    dif.ComparePosition - 1);
                                break;
                            case DifferenceType.Removed:
                                mapping.Left.Add(++fin1);
                                mapping.Right.Add(0);

                                RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                                    insideLineRegions.Left,
                                    leftFile,
                                    insideDiffLeftColor,
                                    dif.BasePosition - 1,
                                    (IDiffLine)dif.OldData);
                                break;
                        }
                    }

                    diffRegions.Left.Add(new ColorTextRegion(firstLine1, fin1, diffLeftColor));
                    diffRegions.Right.Add(new ColorTextRegion(firstLine2, fin2, diffRightColor));

                    firstLine1 = fin1;
                    firstLine2 = fin2;
                }

                // Trailing unchanged lines are counted from the left file's length and added to
                // both sides.
                noChangedLines = leftFile.NumElements - firstLine1;
                MappingUtils.AddLinesToMapping(mapping.Left, firstLine1, noChangedLines);
                MappingUtils.AddLinesToMapping(mapping.Right, firstLine2, noChangedLines);
            }
            else
            {
                // With no blocks, each side lists its own lines and the shorter side is padded
                // with zeros to the longer length. The longer side gets a negative padding count,
                // which adds nothing; for example, 5 and 3 lines give [1..5] and [1,2,3,0,0].
                MappingUtils.AddLinesToMapping(mapping.Left, 0, leftFile.NumElements);
                MappingUtils.AddVirtualLinesToMapping(mapping.Left, rightFile.NumElements - leftFile.NumElements);

                MappingUtils.AddLinesToMapping(mapping.Right, 0, rightFile.NumElements);
                MappingUtils.AddVirtualLinesToMapping(mapping.Right, leftFile.NumElements - rightFile.NumElements);
            }

            return new DiffDrawingInfo(mapping, diffRegions, insideLineRegions);
        }

        static readonly ILog mLog = LogManager.GetLogger("Mergetool");
    }
}
