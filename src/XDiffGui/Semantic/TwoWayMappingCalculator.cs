/*
 * Builds a VirtualLinesMapping that aligns left and right text line by line from a list of text
 * difference blocks. Unchanged lines before each block are appended to both sides. Within a block,
 * each item adds one entry to each side: a real line number, or 0 as a virtual filler where that
 * side has no line. With no blocks, both sides get all their lines and the shorter side is padded
 * with virtual lines.
 */
using System.Collections;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;

namespace XDiffGui.Semantic
{
    public static class TwoWayMappingCalculator
    {
        public static VirtualLinesMapping CalculateMapping(
           ArrayList differencesBlocks,
           int numLeftLines,
           int numRightLines)
        {
            // Passing 0 as the start line means block positions are taken relative to the start of
            // the file.
            return CalculateMapping(
                differencesBlocks, 0, numLeftLines, numRightLines);
        }

        public static VirtualLinesMapping CalculateMapping(
           ArrayList differencesBlocks,
           int leftStartLine,
           int numLeftLines,
           int numRightLines)
        {
            VirtualLinesMapping result = new VirtualLinesMapping();

            int numLeftLinesAdded = 0;
            int numRightLinesAdded = 0;

            int leftCurrentLine = 0;
            int rightCurrentLine = 0;

            int numCommonLines = 0;

            if (differencesBlocks != null)
            {
                // 1. Go through the differencesBlocks

                foreach (DifferencesBlock block in differencesBlocks)
                {
                    // Counts the unchanged lines since the last block as the block's base position
                    // minus one, less the lines already mapped and the start offset. E.g. with
                    // start 0, 4 lines mapped and a block at 8, this gives 3.
                    numCommonLines = block.InitialBasePosition - 1
                        - (numLeftLinesAdded + leftStartLine);

                    // The first item's type decides the adjustment for the whole block.
                    DifferenceType blockType = block.Differences[0].DiffType;

                    // An added block gets one extra common line, e.g. a block at position 8 with 4
                    // lines mapped gives 4 instead of 3.
                    if (DifferenceType.Added.Equals(blockType))
                    {
                        numCommonLines++;
                    }

                    //2. Add the lines of that section to left and right

                    numLeftLinesAdded = MappingUtils.AddLinesToMapping(
                        result.Left, numLeftLinesAdded, numCommonLines);

                    // The right side advances by the same common count as the left, and each
                    // return value becomes that side's count of real lines mapped so far.
                    numRightLinesAdded = MappingUtils.AddLinesToMapping(
                        result.Right, numRightLinesAdded, numCommonLines);

                    // Items pre-increment these counters, so the first new real line is one past
                    // the last mapped line, while 0 entries mark virtual fillers.
                    leftCurrentLine = numLeftLinesAdded;
                    rightCurrentLine = numRightLinesAdded;

                    foreach (ItemDiff diffItem in block.Differences)
                    {
                        switch (diffItem.DiffType)
                        {
                            case DifferenceType.Added:
                                result.Right.Add(++rightCurrentLine);
                                result.Left.Add(0);
                                break;

                            case DifferenceType.Replaced:
                                result.Left.Add(++leftCurrentLine);
                                result.Right.Add(++rightCurrentLine);
                                break;

                            case DifferenceType.Removed:
                                result.Left.Add(++leftCurrentLine);
                                result.Right.Add(0);
                                break;

                            // Any other diff type adds nothing to either side.
                            default:
                                break;
                        }
                    }

                    numLeftLinesAdded = leftCurrentLine;
                    numRightLinesAdded = rightCurrentLine;
                }

                // 2. Add the remaining lines after the block comparison

                numCommonLines = numLeftLines - numLeftLinesAdded;

                // The trailing count is taken from the left line total and added to both sides.
                MappingUtils.AddLinesToMapping(
                    result.Left, numLeftLinesAdded, numCommonLines);

                MappingUtils.AddLinesToMapping(
                    result.Right, numRightLinesAdded, numCommonLines);

                return result;
            }

            // There are no differences, add All the lines except the extra ones

            MappingUtils.AddLinesToMapping(result.Left, 0, numLeftLines);

            // Pads the left side by numRightLines - numLeftLines, e.g. 10 left and 12 right lines
            // give 2 here and a count of -2 for the right below.
            MappingUtils.AddVirtualLinesToMapping(
                result.Left, numRightLines - numLeftLines);

            MappingUtils.AddLinesToMapping(result.Right, 0, numRightLines);

            MappingUtils.AddVirtualLinesToMapping(
                result.Right, numLeftLines - numRightLines);

            return result;
        }
    }
}
