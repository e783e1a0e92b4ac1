/*
 * Produces drawing info for a semantic diff of two file contents: it first computes the structural
 * differences for the given language, then runs a plain text diff to get the line mapping between
 * both sides, and combines both into one DiffDrawingInfo with diff icons attached. A null semantic
 * result makes the whole call return null.
 */
using System.Collections;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.CM.Common;
using Codice.CM.SemanticMerge;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.CM.Server;
using Codice.Tree;
using XDiffGui.Semantic;

namespace WebAdmin.WebApi.Controllers.Queries
{
    static class SemanticDiff
    {
        internal static DiffDrawingInfo Get(
            DiffContent leftContent,
            DiffContent rightContent,
            Language language,
            string extension,
            ComparisonMethodTypes comparisonMethod,
            Settings textSettings,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            SemanticDiffInfo semanticDiffInfo = SemanticDiffInfoCalculator
                .CalculateDifferences(
                    leftContent.TextFile,
                    rightContent.TextFile,
                    new LanguageInfo(language, extension),
                    textSettings);

            // A null semantic result stops here, before any text comparison is done.
            if (semanticDiffInfo == null)
                return null;

            DiffComparableContent leftComparableContent = 
                new DiffComparableContent(leftContent, comparisonMethod);
            DiffComparableContent rightComparableContent = 
                new DiffComparableContent(rightContent, comparisonMethod);

            // The virtual line mapping comes from the text diff, not from the semantic result, and
            // the drawing info aligns both sides with it.
            VirtualLinesMapping virtualLinesMapping = GenerateVirtualLinesMapping(
                leftComparableContent, rightComparableContent, comparisonMethod);

            DiffDrawingInfo diffDrawingInfo = SemanticDiffInfoCalculator
                .GenerateDrawingInfo(
                    semanticDiffInfo.DiffResult,
                    leftComparableContent,
                    rightComparableContent,
                    virtualLinesMapping,
                    comparisonMethod,
                    leftTextBoxColor,
                    rightTextBoxColor);
            // Icons can only be set once the drawing info exists; they use the file identifier of
            // the destination tree declaration.
            diffDrawingInfo.DiffIcons = DiffIconsCalculator.CalculateDiffIcons(
                semanticDiffInfo.DiffResult,
                semanticDiffInfo.DstTree.Declaration.FileIdentifier);
            diffDrawingInfo.DiffIconsData = new DiffIconsData(extension, comparisonMethod);
            return diffDrawingInfo;
        }

        /// <summary>
        /// Runs the same text diff steps as TextBasedDiff up to the block list, then maps the
        /// blocks to aligned lines using the element count of each side.
        /// </summary>
        static VirtualLinesMapping GenerateVirtualLinesMapping(
            IDiffComparable leftContent,
            IDiffComparable rightContent,
            ComparisonMethodTypes comparisonMethod)
        {
            DiffCollection diffCollection = TextDiffInfoCalculator.CalculateDifferences(
                leftContent,
                rightContent,
                comparisonMethod);

            ArrayList diffBlocks = TextDiffInfoCalculator.GenerateDifferencesBlock(diffCollection);

            return TwoWayMappingCalculator.CalculateMapping(
                diffBlocks, leftContent.NumElements, rightContent.NumElements);
        }
    }
}
