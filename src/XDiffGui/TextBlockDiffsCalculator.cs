/*
 * Runs a line-based text diff between two content strings and turns the result into the data the
 * diff panes draw. The first two overloads compute differences and blocks, then fill diffRegions
 * and insideLineRegions through GenerateDiffRegions, and the first also fills moveDrawingInfo. The
 * third overload only returns the difference blocks, with positions shifted by the start lines.
 * Start lines let a fragment of a file be compared while regions are reported in whole-file line
 * numbers.
 */
using System.Collections;
using Codice.CM.Common;
using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;

namespace XDiffGui
{
    public static class TextBlockDiffsCalculator
    {
        /// <summary>
        /// Fills diffRegions, insideLineRegions and moveDrawingInfo in place. It does nothing when
        /// the diff yields no differences or no blocks.
        /// </summary>
        public static void GenerateTextBlockDiffs(DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions,
            MoveDrawingInfo moveDrawingInfo,
            DiffComparableContent leftFile,
            DiffComparableContent rightFile,
            ComparisonMethodTypes comparisonMethod,
            string leftContent,
            int leftStartLine,
            string rightContent,
            int rightStartLine,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            // The comparison runs on the content strings, while leftFile and rightFile are only
            // passed on for building regions and move regions.
            DiffCollection textDifferences = TextDiffInfoCalculator.CalculateDifferences(
                new DiffComparableContent(DiffContent.Build(leftContent), comparisonMethod),
                new DiffComparableContent(DiffContent.Build(rightContent), comparisonMethod),
                comparisonMethod);

            if (textDifferences == null)
                return;

            ArrayList differencesBlocks = TextDiffInfoCalculator.GenerateDifferencesBlock(textDifferences);

            if (differencesBlocks == null || differencesBlocks.Count == 0)
                return;

            GenerateDiffRegions(diffRegions,
                insideLineRegions,
                leftFile,
                rightFile,
                differencesBlocks,
                leftStartLine,
                rightStartLine,
                leftTextBoxColor,
                rightTextBoxColor);

            // Move detection reuses the same differences and blocks, and reads its options from
            // the stored move detection configuration on each call.
            MoveInfoCalculator.GenerateMoveRegions(
                moveDrawingInfo,
                textDifferences,
                differencesBlocks,
                leftFile,
                rightFile,
                MovedDetectionOptionsInfo.LoadConfig(),
                comparisonMethod,
                leftStartLine,
                rightStartLine,
                leftTextBoxColor,
                rightTextBoxColor);
        }

        /// <summary>
        /// Same as the first overload, but it takes TextFile arguments and produces no move
        /// regions.
        /// </summary>
        public static void GenerateTextBlockDiffs(
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions,
            TextFile leftFile,
            TextFile rightFile,
            ComparisonMethodTypes comparisonMethod,
            string leftContent,
            int leftStartLine,
            string rightContent,
            int rightStartLine,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            DiffCollection textDifferences = TextDiffInfoCalculator.CalculateDifferences(
                                                        new DiffComparableContent(DiffContent.Build(leftContent), comparisonMethod),
                                                        new DiffComparableContent(DiffContent.Build(rightContent), comparisonMethod),
                                                        comparisonMethod);

            if (textDifferences == null)
                return;

            ArrayList differencesBlocks = TextDiffInfoCalculator.GenerateDifferencesBlock(textDifferences);

            if (differencesBlocks == null || differencesBlocks.Count == 0)
                return;

            GenerateDiffRegions(diffRegions,
                insideLineRegions,
                leftFile,
                rightFile,
                differencesBlocks,
                leftStartLine,
                rightStartLine,
                leftTextBoxColor,
                rightTextBoxColor);
        }

        /// <summary>
        /// Returns the difference blocks with their positions shifted into file coordinates. An
        /// empty ArrayList is returned when no differences were computed.
        /// </summary>
        public static ArrayList GenerateTextBlockDiffs(
            System.Text.Encoding leftEncoding,
            System.Text.Encoding rightEncoding,
            ComparisonMethodTypes comparisonMethod,
            string leftContent,
            int leftStartLine,
            string rightContent,
            int rightStartLine)
        {
            DiffCollection textDifferences = TextDiffInfoCalculator.CalculateDifferences(
                                                        new DiffComparableContent(DiffContent.Build(leftContent), comparisonMethod),
                                                        new DiffComparableContent(DiffContent.Build(rightContent), comparisonMethod),
                                                        comparisonMethod);

            if (textDifferences == null)
                return new ArrayList();

            // Positions must be shifted before the blocks are built, so the blocks are created
            // from the adjusted values.
            FixItemDiffsPositions(textDifferences, leftStartLine, rightStartLine);

            return TextDiffInfoCalculator.GenerateDifferencesBlock(textDifferences);
        }

        /// <summary>
        /// Adds the start lines to every difference, recursing into nested differences. A Removed
        /// difference only shifts its base position, so its compare position is left as is.
        /// </summary>
        private static void FixItemDiffsPositions(DiffCollection textDifferences, int leftStartLine, int rightStartLine)
        {
            if (textDifferences == null)
                return;

            foreach (ItemDiff diff in textDifferences)
            {
                diff.BasePosition += leftStartLine;

                if(diff.DiffType != DifferenceType.Removed)
                    diff.ComparePosition += rightStartLine;

                FixItemDiffsPositions(diff.DifferencesInsideDiff, leftStartLine, rightStartLine);
            }
        }

        /// <summary>
        /// Walks the blocks in order and keeps running left and right line cursors. For each block
        /// it adds one left and one right ColorTextRegion and computes regions inside each line.
        /// </summary>
        private static void GenerateDiffRegions(
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions,
            IDiffComparable leftFile,
            IDiffComparable rightFile,
            ArrayList differencesBlocks,
            int leftStartLine,
            int rightStartLine,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            ArgbColor leftDiffColor = ColorConfiguration.GetDiffColor(leftTextBoxColor);
            ArgbColor leftInsideColor = ColorConfiguration.GetInsideDiffColor(leftDiffColor);
            ArgbColor rightDiffColor = ColorConfiguration.GetDiffColor(rightTextBoxColor);
            ArgbColor rightInsideColor = ColorConfiguration.GetInsideDiffColor(rightDiffColor);

            int initialLeftLine = leftStartLine;
            int initialRightLine = rightStartLine;

            int currentLeftLine = 0;
            int currentRightLine = 0;

            foreach (DifferencesBlock diffBlock in differencesBlocks)
            {
                // Counts the unchanged left lines between the end of the previous block and the
                // start of this one. For example, with leftStartLine 1, an initial line of 1 and
                // InitialBasePosition 5, the gap is 1+4-1 = 4.
                int lineSpace = leftStartLine + (diffBlock.InitialBasePosition - 1) - initialLeftLine;
                
                // For a block that starts with an Added line, the gap is one line larger than the
                // formula above gives.
                if (diffBlock.Differences[0].DiffType == DifferenceType.Added)
                    lineSpace = lineSpace + 1;

                // Unchanged lines are equal on both sides, so the same gap is added to the right
                // cursor. Any offset from earlier additions or removals carries over in
                // initialRightLine.
                initialLeftLine += lineSpace;
                initialRightLine += lineSpace;

                currentLeftLine = initialLeftLine;
                currentRightLine = initialRightLine;

                foreach (ItemDiff diff in diffBlock.Differences)
                {
                    // Removed and Replaced lines take up left lines, and Added and Replaced lines
                    // take up right lines. For example, two Replaced lines starting at 5 move both
                    // cursors to 7.
                    if(diff.DiffType == DifferenceType.Removed || 
                       diff.DiffType == DifferenceType.Replaced)
                        currentLeftLine++;

                    if(diff.DiffType == DifferenceType.Added || 
                        diff.DiffType == DifferenceType.Replaced)
                        currentRightLine++;

                    GenerateRegionsInsideLine(diff, insideLineRegions, leftFile, rightFile, 
                        leftStartLine, rightStartLine, leftInsideColor, rightInsideColor);
                }

                // The region goes from the block's start to the cursor after its last line. A side
                // with no lines gets a region whose start equals its end.
                diffRegions.Left.Add(
                    new ColorTextRegion(initialLeftLine, currentLeftLine, leftDiffColor));
                diffRegions.Right.Add(
                    new ColorTextRegion(initialRightLine, currentRightLine, rightDiffColor));

                // The next block's gap is measured from where this block ended.
                initialLeftLine = currentLeftLine;
                initialRightLine = currentRightLine;
            }
        }

        /// <summary>
        /// Line indexes are formed as start line + position - 1. Added lines are marked on the
        /// right, Removed lines on the left, and Replaced lines on both sides using the nested
        /// differences. Other difference types add no regions.
        /// </summary>
        static void GenerateRegionsInsideLine(ItemDiff lineDiff,
            DiffInsideLineRegions insideLineRegions,
            IDiffComparable leftFile, 
            IDiffComparable rightFile, 
            int leftStartLine,
            int rightStartLine,
            ArgbColor leftInsideColor,
            ArgbColor rightInsideColor)
        {
            switch (lineDiff.DiffType)
            {
                case DifferenceType.Added:
                    RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                        insideLineRegions.Right, rightFile, rightInsideColor,
                        rightStartLine + lineDiff.ComparePosition - 1,
                        (IDiffLine)lineDiff.NewData);
                    break;
                case DifferenceType.Removed:
                    RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                        insideLineRegions.Left, leftFile, leftInsideColor,
                        leftStartLine + lineDiff.BasePosition - 1,
                        (IDiffLine)lineDiff.OldData);
                    break;
                case DifferenceType.Replaced:
                    RegionsInsideLineCalculator.CalculateRegionsInsideLine(
                        insideLineRegions, leftFile, rightFile, leftInsideColor, rightInsideColor,
                        lineDiff.DifferencesInsideDiff, 
                        leftStartLine + lineDiff.BasePosition - 1, rightStartLine + lineDiff.ComparePosition - 1);
                    break;
            }
        }
    }
}
