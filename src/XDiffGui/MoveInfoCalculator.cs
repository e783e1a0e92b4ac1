/*
 * Finds blocks of text moved between two compared files and adds them to a MoveDrawingInfo. The
 * public GenerateMoveRegions starts at line offset 0 and calls the internal overload, which checks
 * the options and size limits, asks FileDiff.GetMoveInfo for move blocks, then for each block adds
 * colored move regions on both sides, drops diff regions with the same bounds, adds an icon
 * carrying both texts and computes the differences inside the moved text. When detection is off or
 * the input is too large, nothing is added.
 */
using System;
using System.Collections;

using Codice.LogWrapper;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;

namespace XDiffGui
{
    public class MoveInfoCalculator
    {
        static readonly ILog mLog = LogManager.GetLogger("Mergetool");

        public static MoveDrawingInfo GenerateMoveRegions(
            DiffCollection textDifferences, ArrayList differencesBlocks,
            DiffComparableContent leftFile, DiffComparableContent rightFile,
            MovedDetectionOptionsInfo movedDetectionOptions,
            ComparisonMethodTypes comparisonMethod,
            ArgbColor leftTextBoxColor, ArgbColor rightTextBoxColor)
        {
            MoveDrawingInfo moveDrawingInfo = new MoveDrawingInfo();
            GenerateMoveRegions(
                moveDrawingInfo, textDifferences, differencesBlocks,
                leftFile, rightFile, movedDetectionOptions, comparisonMethod,
                INITIAL_LINE, INITIAL_LINE, leftTextBoxColor, rightTextBoxColor);
            return moveDrawingInfo;
        }

        /// <summary>
        /// Returns false when detection is off, either input is null, or there are more than 500
        /// differences or 50 blocks; textDifferences is only used for this count.
        /// </summary>
        static bool CheckCalculateMoves(MovedDetectionOptionsInfo moveDetectionInfo,
            DiffCollection differences, ArrayList differencesBlocks)
        {
            if (!moveDetectionInfo.AllowMoveDetection)
                return false;

            if (differences == null || differencesBlocks == null)
                return false;

            if (differences.Count > MAX_DIFFS_FOR_MOVE_DETECTION
                || differencesBlocks.Count > MAX_BLOCKS_FOR_MOVE_DETECTION)
                return false;

            return true;
        }

        static IList CalculateMoves(
            ArrayList differenceBlocks, MovedDetectionOptionsInfo moveInfo,
            ComparisonMethodTypes comparisonMethod)
        {
            // These checks repeat those in CheckCalculateMoves; a null result is treated as no
            // moves by GenerateMoveDrawingInfo.
            if (differenceBlocks == null)
                return null;

            if (!moveInfo.AllowMoveDetection)
                return null;

            int startTime = Environment.TickCount;
            IList moves = FileDiff.GetMoveInfo(
                differenceBlocks,
                comparisonMethod,
                moveInfo.ErrorRateAllowed,
                moveInfo.MinimunLinesNumber);
            mLog.InfoFormat("FileDiff.GetMoveInfo: {0} ms ", Environment.TickCount - startTime);

            return moves;
        }

        /// <summary>
        /// The start lines are added to every block's line numbers, and results go into the lists
        /// of the given moveDrawingInfo alongside what they already hold.
        /// </summary>
        internal static void GenerateMoveRegions(
            MoveDrawingInfo moveDrawingInfo,
            DiffCollection textDifferences, ArrayList differencesBlocks,
            DiffComparableContent leftFile, DiffComparableContent rightFile,
            MovedDetectionOptionsInfo movedDetectionOptions,
            ComparisonMethodTypes comparisonMethod,
            int leftStartLine, int rightStartLine,
            ArgbColor leftTextBoxColor, ArgbColor rightTextBoxColor)
        {
            if (!CheckCalculateMoves(
                movedDetectionOptions, textDifferences, differencesBlocks))
                return;

            IList moves = CalculateMoves(differencesBlocks, movedDetectionOptions, comparisonMethod);

            GenerateMoveDrawingInfo(
                moveDrawingInfo,
                leftFile, rightFile, moves,
                comparisonMethod,
                leftStartLine, rightStartLine,
                leftTextBoxColor, rightTextBoxColor);
        }

        static void GenerateMoveDrawingInfo(MoveDrawingInfo moveDrawingInfo,
            DiffComparableContent leftFile, DiffComparableContent rightFile,
            IList moves, ComparisonMethodTypes comparisonMethod,
            int leftStartLine, int rightStartLine,
            ArgbColor leftTextBoxColor, ArgbColor rightTextBoxColor)
        {
            if (moves == null || moves.Count == 0)
                return;

            // Move colors are derived once per call from each side's text box color.
            ArgbColor leftColor = ColorConfiguration.GetMoveColor(leftTextBoxColor);
            ArgbColor rightColor = ColorConfiguration.GetMoveColor(rightTextBoxColor);

            foreach (MoveBlock blockInfo in moves)
            {
                int leftStartDifference = leftStartLine + blockInfo.BaseRange.StartLine - 1;
                int leftEndDifference = leftStartLine + blockInfo.BaseRange.EndLine;

                int rightStartDifference = rightStartLine + blockInfo.CompareRange.StartLine - 1;
                int rightEndDifference = rightStartLine + blockInfo.CompareRange.EndLine;

                mLog.DebugFormat("{0},{1} - {2},{3}", 
                    leftStartDifference, leftEndDifference,
                    rightStartDifference, rightEndDifference);

                // Adding a move region also removes any diff region with exactly the same bounds
                // on that side, so the block is kept only as a move region.
                AddMoveRegion(
                    moveDrawingInfo.Regions.Left, moveDrawingInfo.DiffRegions.Left,
                    leftStartDifference, leftEndDifference, leftColor);

                AddMoveRegion(
                    moveDrawingInfo.Regions.Right, moveDrawingInfo.DiffRegions.Right,
                    rightStartDifference, rightEndDifference, rightColor);

                string leftMoveTextRange = leftFile.GetTextRange(
                    leftStartDifference, leftEndDifference - 1);
                string rightMoveTextRange = rightFile.GetTextRange(
                    rightStartDifference, rightEndDifference - 1);

                moveDrawingInfo.XDiffIcons.Add(new XDiffIcon(
                    new XDiffContent(leftMoveTextRange, rightMoveTextRange),
                    leftStartDifference, rightStartDifference));

                // Differences inside the moved text are written into the shared DiffRegions and
                // InsideLineRegions, using the same start lines as the move regions.
                TextBlockDiffsCalculator.GenerateTextBlockDiffs(
                    moveDrawingInfo.DiffRegions,
                    moveDrawingInfo.InsideLineRegions,
                    moveDrawingInfo,
                    leftFile, rightFile, comparisonMethod,
                    leftMoveTextRange, leftStartDifference,
                    rightMoveTextRange, rightStartDifference,
                    leftTextBoxColor, rightTextBoxColor);
            }
        }

        static void AddMoveRegion(
            System.Collections.Generic.List<
                ColorTextRegion> moveRegions,
            System.Collections.Generic.List<ColorTextRegion> diffRegions,
            int startLine, int endLine, ArgbColor color)
        {
            ColorTextRegion region =
                new ColorTextRegion(startLine, endLine, color);

            moveRegions.Add(region);
            RemoveRegion(diffRegions, region);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift items not yet visited; every region matching
        /// start and end is removed regardless of color, and regions with other bounds stay.
        /// </summary>
        static void RemoveRegion(
            System.Collections.Generic.List<ColorTextRegion> regions,
            ColorTextRegion regionToRemove)
        {
            for (int i = regions.Count - 1; i >= 0; i--)
            {
                if (regions[i].InitialLine == regionToRemove.InitialLine
                    && regions[i].EndLine == regionToRemove.EndLine)
                    regions.RemoveAt(i);
            }
        }

        const int INITIAL_LINE = 0;
        /// <summary>
        /// Limits checked by CheckCalculateMoves against the count of differences and the count of
        /// blocks.
        /// </summary>
        const int MAX_DIFFS_FOR_MOVE_DETECTION = 500;
        const int MAX_BLOCKS_FOR_MOVE_DETECTION = 50; 
    }
}
