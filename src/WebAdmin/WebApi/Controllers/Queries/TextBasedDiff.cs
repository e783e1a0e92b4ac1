/*
 * Builds drawing info for a plain line-based diff, then adds move detection regions computed from
 * the same diff collection and block list.
 */
using System.Collections;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.CM.Common;
using Codice.CM.Server;

namespace WebAdmin.WebApi.Controllers.Queries
{
    static class TextBasedDiff
    {
        internal static DiffDrawingInfo Get(
            DiffContent leftContent,
            DiffContent rightContent,
            ComparisonMethodTypes comparisonMethod,
            MovedDetectionOptionsInfo movedDetectionOptions,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            DiffComparableContent leftComparableContent =
                new DiffComparableContent(leftContent, comparisonMethod);
            DiffComparableContent rightComparableContent =
                new DiffComparableContent(rightContent, comparisonMethod);

            // Both the diff collection and the block list are kept, because the move detection
            // below needs each of them.
            DiffCollection diffCollection = TextDiffInfoCalculator.CalculateDifferences(
                leftComparableContent,
                rightComparableContent,
                comparisonMethod);

            ArrayList diffBlocks = TextDiffInfoCalculator.GenerateDifferencesBlock(diffCollection);

            DiffDrawingInfo diffDrawingInfo = TextDiffInfoCalculator.GenerateDrawingInfo(
                diffBlocks,
                leftComparableContent,
                rightComparableContent,
                leftTextBoxColor,
                rightTextBoxColor);

            // Moves are computed last and stored on the drawing info, passing the moved-detection
            // options along with both contents and both text box colors.
            diffDrawingInfo.MoveInfo = XDiffGui.MoveInfoCalculator.GenerateMoveRegions(
                diffCollection,
                diffBlocks,
                leftComparableContent,
                rightComparableContent,
                movedDetectionOptions,
                comparisonMethod,
                leftTextBoxColor,
                rightTextBoxColor);

            return diffDrawingInfo;
        }
    }
}
