/*
 * Runs a semantic diff on two code texts and turns the differences into coloured regions for a
 * two-pane diff view. The first CalculateDifferences parses both sides with a parser cached per
 * language and hands the trees to the second, which runs DiffTree and wraps its differences with
 * the trees. GenerateDrawingInfo draws several kinds of change into shared DiffRegions,
 * inside-line regions and a MoveDrawingInfo: deletions, top-level additions, real moves, renamed
 * and modified declarations, and move blocks. It then sorts the regions by the virtual line
 * mapping.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences.Graphic;
using Codice.CM.SemanticMerge;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.Tree;

namespace XDiffGui.Semantic
{
    public class SemanticDiffInfoCalculator
    {
        public static SemanticDiffInfo CalculateDifferences(
            string leftCode,
            string rightCode,
            LanguageInfo fileLanguage,
            Settings textSettings)
        {
            IParser parser = SemanticParserCache.GetSemanticParser(fileLanguage);

            // Both texts go through the same parser, and if either parse yields null, the overload
            // below returns null.
            return CalculateDifferences(
                parser.Parse(leftCode), parser.Parse(rightCode),
                fileLanguage.Language, textSettings);
        }

        public static SemanticDiffInfo CalculateDifferences(
            TreeNode leftTree, TreeNode rightTree,
            Language language, Settings textSettings)
        {
            // A null tree on either side gives null rather than an empty result, so callers must
            // check for it.
            if (leftTree == null || rightTree == null)
                return null;

            IFormatter formatter = FormatterFactory.GetFormatter(language);

            DiffTree semanticDiffTree = new DiffTree(
                leftTree, rightTree,
                textSettings, formatter);

            // Differences is read only after Diff has run over both trees.
            semanticDiffTree.Diff();

            return new SemanticDiffInfo(
                leftTree, rightTree,
                semanticDiffTree.Differences, language);
        }

        public static DiffDrawingInfo GenerateDrawingInfo(
            DiffResult differences,
            DiffComparableContent leftFile,
            DiffComparableContent rightFile,
            VirtualLinesMapping mapping,
            Codice.CM.Client.Differences.ComparisonMethodTypes comparisonMethod,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            // Diff colours are derived from each pane's text box colour, while the raw text box
            // colours are passed unchanged to the modified and move steps, which pick their own
            // shades.
            ArgbColor leftColor = ColorConfiguration.GetDiffColor(leftTextBoxColor);
            ArgbColor rightColor = ColorConfiguration.GetDiffColor(rightTextBoxColor);

            DiffRegions result = new DiffRegions();
            DiffInsideLineRegions insideLineRegions = new DiffInsideLineRegions();

            // Every step appends to the same result, which is sorted at the end, so the order of
            // these calls does not decide the final region order.
            GenerateDiffRegionForDeleted(result, differences.Deleted, mapping, leftColor, rightColor);

            // Only top-level additions get a block, because nested additions already lie inside
            // their parent's block.
            GenerateDiffRegionForAdded(result, SemanticDiffCalculatorHelper.GetTopLevelAdded(
                differences.Added), mapping, leftColor, rightColor);

            // Pure renames are taken out of the moved set; they are drawn as modifications below,
            // and only the remaining moves get lane markers.
            List<Difference> movedDifferences = SemanticDiffCalculatorHelper.GetMovedWithoutOnlyRenamed(
                differences.Moved);

            GenerateDiffRegionForMoved(result, movedDifferences, mapping, leftColor, rightColor);

            MoveDrawingInfo moveDrawingInfo = new MoveDrawingInfo();

            // Renamed-only declarations go through the same modified drawing as ordinary
            // modifications, so their text changes appear in the main regions.
            GenerateDiffRegionForModified(
                result, insideLineRegions, moveDrawingInfo,
                SemanticDiffCalculatorHelper.GetOnlyRenamed(differences.Moved),
                leftFile, rightFile, comparisonMethod,
                leftTextBoxColor, rightTextBoxColor);

            // Modifications whose declaration also moved are excluded here and handled inside
            // GenerateMoveRegions instead.
            GenerateDiffRegionForModified(
                result, insideLineRegions, moveDrawingInfo,
                SemanticDiffCalculatorHelper.GetModifiedWithoutMoved(
                    differences.Modified, differences.Moved),
                leftFile, rightFile,
                comparisonMethod,
                leftTextBoxColor, rightTextBoxColor);

            // Moves get their own block regions in moveDrawingInfo, and moved items that are
            // renamed or also modified get their inner diffs there.
            GenerateMoveRegions(
                moveDrawingInfo, movedDifferences, differences.Modified,
                leftFile, rightFile,
                comparisonMethod, leftTextBoxColor, rightTextBoxColor);

            // Sorting uses the mapping, so the regions follow the virtual line order of both
            // panes.
            result = DiffRegionsSorter.Sort(mapping, result);

            DiffDrawingInfo resultDrawingInfo = new DiffDrawingInfo(
                mapping, result, insideLineRegions);

            // MoveInfo is attached after construction and carries the move blocks and their inner
            // diff regions.
            resultDrawingInfo.MoveInfo = moveDrawingInfo;

            return resultDrawingInfo;
        }

        static void GenerateDiffRegionForDeleted(
            DiffRegions diffRegions,
            List<Difference> differences,
            VirtualLinesMapping mapping,
            ArgbColor leftColor,
            ArgbColor rightColor)
        {
            foreach (var difference in differences)
            {
                // IndexOf turns the real left line into its position in the left virtual mapping,
                // and FindNearestLine then looks up the right-side line nearest that position.
                int leftPos = mapping.Left.IndexOf(
                    difference.Declaration.LocationSpan.StartLine);

                int rightPos = MappingUtils.FindNearestLine(mapping.Right, leftPos);

                diffRegions.Left.Add(new ColorTextRegion(
                    difference.Declaration.LocationSpan.StartLine,
                    difference.Declaration.LocationSpan.EndLine + 1,
                    leftColor));

                diffRegions.Right.Add(new ColorTextRegion(
                    rightPos, rightPos,
                    rightColor));
            }
        }

        static void GenerateDiffRegionForAdded(
            DiffRegions diffRegions,
            List<Difference> differences,
            VirtualLinesMapping mapping,
            ArgbColor leftColor,
            ArgbColor rightColor)
        {
            // This mirrors the deleted case: the full range is on the right and a zero-length
            // marker is on the left.
            foreach (var difference in differences)
            {
                int rightPos = mapping.Right.IndexOf(
                    difference.Declaration.LocationSpan.StartLine);

                int leftPos = MappingUtils.FindNearestLine(mapping.Left, rightPos);

                diffRegions.Left.Add(new ColorTextRegion(
                    leftPos, leftPos,
                    leftColor));

                diffRegions.Right.Add(new ColorTextRegion(
                    difference.Declaration.LocationSpan.StartLine,
                    difference.Declaration.LocationSpan.EndLine + 1,
                    rightColor));
            }
        }

        static void GenerateDiffRegionForMoved(
            DiffRegions diffRegions,
            List<Difference> differences,
            VirtualLinesMapping mapping,
            ArgbColor leftColor,
            ArgbColor rightColor)
        {
            // Each move adds four regions: the old block on the left with a lane marker on the
            // right at its matching position, then a lane marker on the left at the new block's
            // position with the new block on the right.
            foreach (DiffMoved movedDifference in differences)
            {
                int leftPos = mapping.Left.IndexOf(
                    movedDifference.BaseDeclaration.LocationSpan.StartLine);

                int rightPos = MappingUtils.FindNearestLine(mapping.Right, leftPos);

                diffRegions.Left.Add(new ColorTextRegion(
                    movedDifference.BaseDeclaration.LocationSpan.StartLine,
                    movedDifference.BaseDeclaration.LocationSpan.EndLine + 1,
                    leftColor));

                ColorTextRegion movedLaneRegion = new ColorTextRegion(
                   rightPos, rightPos,
                   rightColor);
                // IsMovedLaneRegion sets these zero-length markers apart from the empty markers
                // used for additions and deletions.
                movedLaneRegion.IsMovedLaneRegion = true;

                diffRegions.Right.Add(movedLaneRegion);

                // leftPos and rightPos are reused with swapped roles: leftPos now holds a position
                // in the right mapping, and rightPos holds the matching left-side line.
                leftPos = mapping.Right.IndexOf(
                    movedDifference.Declaration.LocationSpan.StartLine);

                rightPos = MappingUtils.FindNearestLine(mapping.Left, leftPos);

                ColorTextRegion deletedLaneRegion = new ColorTextRegion(
                  rightPos, rightPos,
                  leftColor);
                deletedLaneRegion.IsMovedLaneRegion = true;
                diffRegions.Left.Add(deletedLaneRegion);

                diffRegions.Right.Add(new ColorTextRegion(
                    movedDifference.Declaration.LocationSpan.StartLine,
                    movedDifference.Declaration.LocationSpan.EndLine + 1,
                    rightColor));
            }
        }

        static void GenerateDiffRegionForModified(
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions,
            MoveDrawingInfo moveDrawingInfo,
            List<Difference> differences,
            DiffComparableContent leftFile,
            DiffComparableContent rightFile,
            Codice.CM.Client.Differences.ComparisonMethodTypes comparisonMethod,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            foreach (DiffChanged difference in differences)
            {
                // A container is diffed on its Text and EndText pieces, each at its own start
                // line, rather than over its whole span.
                if (ContainerDeclaration.IsContainer(difference.Declaration))
                {
                    GenerateDiffRegionForContainerModified(
                        diffRegions, insideLineRegions, moveDrawingInfo, difference,
                        leftFile, rightFile, comparisonMethod,
                        leftTextBoxColor, rightTextBoxColor);

                    continue;
                }

                GenerateDiffRegionForSingleModified(
                    diffRegions, insideLineRegions, moveDrawingInfo, difference,
                    leftFile, rightFile, comparisonMethod,
                    leftTextBoxColor, rightTextBoxColor);
            }
        }

        static void GenerateDiffRegionForContainerModified(
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions,
            MoveDrawingInfo moveDrawingInfo,
            DiffChanged difference,
            DiffComparableContent leftFile,
            DiffComparableContent rightFile,
            Codice.CM.Client.Differences.ComparisonMethodTypes comparisonMethod,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            // IsContainer was checked on Declaration only, so the cast of BaseDeclaration expects
            // the old side to be a container as well.
            ContainerDeclaration baseDeclaration = (ContainerDeclaration)difference.BaseDeclaration;
            ContainerDeclaration declaration = (ContainerDeclaration)difference.Declaration;

            TextBlockDiffsCalculator.GenerateTextBlockDiffs(
                diffRegions,
                insideLineRegions,
                moveDrawingInfo,
                leftFile,
                rightFile,
                comparisonMethod,
                baseDeclaration.Text,
                baseDeclaration.LocationSpan.StartLine,
                declaration.Text,
                declaration.LocationSpan.StartLine,
                leftTextBoxColor,
                rightTextBoxColor);

            // The second pass compares the closing parts, which are placed at GetEndStartLine on
            // each side.
            TextBlockDiffsCalculator.GenerateTextBlockDiffs(
               diffRegions,
               insideLineRegions,
               moveDrawingInfo,
               leftFile,
               rightFile,
               comparisonMethod,
               baseDeclaration.EndText,
               baseDeclaration.GetEndStartLine(),
               declaration.EndText,
               declaration.GetEndStartLine(),
               leftTextBoxColor,
               rightTextBoxColor);
        }

        static void GenerateDiffRegionForSingleModified(
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions,
            MoveDrawingInfo moveDrawingInfo,
            DiffChanged difference,
            DiffComparableContent leftFile,
            DiffComparableContent rightFile,
            Codice.CM.Client.Differences.ComparisonMethodTypes comparisonMethod,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            // Takes the old text from the left file and the new text from the right file, each
            // from its declaration's StartLine to EndLine. The start lines are passed along so the
            // block diffs map back to file lines.
            string leftText = leftFile.GetTextRange(
                difference.BaseDeclaration.LocationSpan.StartLine,
                difference.BaseDeclaration.LocationSpan.EndLine);

            int leftTextStart = difference.BaseDeclaration.LocationSpan.StartLine;

            string rightText = rightFile.GetTextRange(
                difference.Declaration.LocationSpan.StartLine,
                difference.Declaration.LocationSpan.EndLine);

            int rightTextStart = difference.Declaration.LocationSpan.StartLine;

            TextBlockDiffsCalculator.GenerateTextBlockDiffs(
                diffRegions,
                insideLineRegions,
                moveDrawingInfo,
                leftFile,
                rightFile,
                comparisonMethod,
                leftText,
                leftTextStart,
                rightText,
                rightTextStart,
                leftTextBoxColor,
                rightTextBoxColor);
        }

        static void GenerateMoveRegions(
          MoveDrawingInfo moveDrawingInfo,
          List<Difference> differences,
          List<Difference> modifiedDifferences,
          DiffComparableContent leftFile,
          DiffComparableContent rightFile,
          Codice.CM.Client.Differences.ComparisonMethodTypes comparisonMethod,
          ArgbColor leftTextBoxColor,
          ArgbColor rightTextBoxColor)
        {
            // Move blocks use move colours rather than diff colours.
            ArgbColor leftColor = ColorConfiguration.GetMoveColor(leftTextBoxColor);
            ArgbColor rightColor = ColorConfiguration.GetMoveColor(rightTextBoxColor);
            List<Difference> renamedAndMovedModified = new List<Difference>();
            foreach (DiffMoved movedDifference in differences)
            {
                ColorTextRegion leftRegion = new ColorTextRegion(
                    movedDifference.BaseDeclaration.LocationSpan.StartLine,
                    movedDifference.BaseDeclaration.LocationSpan.EndLine + 1, leftColor);

                ColorTextRegion rightRegion = new ColorTextRegion(
                    movedDifference.Declaration.LocationSpan.StartLine,
                    movedDifference.Declaration.LocationSpan.EndLine + 1, rightColor);

                moveDrawingInfo.Regions.Left.Add(leftRegion);
                moveDrawingInfo.Regions.Right.Add(rightRegion);

                // ContainsAny matches a renamed flag even when other move kinds are set. Those
                // items, and moves whose declaration is also modified, need inner text diffs.
                if (movedDifference.MovedType.ContainsAny(MovedType.Renamed)
                    || SemanticDiffCalculatorHelper.ContainsDifferenceForDeclaration(
                    modifiedDifferences, movedDifference.Declaration.Id))
                {
                    renamedAndMovedModified.Add(movedDifference);
                }
            }

            if (renamedAndMovedModified.Count > 0)
            {
                // Inner diffs go into moveDrawingInfo's own regions rather than the main panes, so
                // they are drawn with the move.
                GenerateDiffRegionForModified(
                    moveDrawingInfo.DiffRegions,
                    moveDrawingInfo.InsideLineRegions,
                    moveDrawingInfo,
                    renamedAndMovedModified,
                    leftFile,
                    rightFile,
                    comparisonMethod,
                    leftTextBoxColor,
                    rightTextBoxColor);
            }
        }
    }
}
