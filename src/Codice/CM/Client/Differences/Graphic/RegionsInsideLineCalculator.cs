/*
 * Turns line-level and word-level diff results into ColorInsideLineTextRegion spans stored per
 * line in the given dictionaries. One overload colors a whole added or removed line. The other
 * merges runs of adjacent changed words into spans on each side of a replaced line. Both end in
 * AddColorInsideLineRegion, which shifts the columns by the count that GetTrimmedWhiteSpacesCount
 * reports for the line and appends the span to that line's list.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class RegionsInsideLineCalculator
    {
        /// <summary>
        /// Colors from column 0 to the last non-whitespace character of the content, inclusive. A
        /// blank or whitespace-only line gives endColumn -1 and adds nothing. For example, "ab  "
        /// trims to length 2, which gives columns 0..1.
        /// </summary>
        public static void CalculateRegionsInsideLine(Dictionary<int, List<ColorInsideLineTextRegion>> insideLineRegions,
            IDiffComparable file, ArgbColor color, int line, IDiffLine diffLine)
        {
            int endColumn = diffLine.Content.TrimEnd().Length - 1;

            if (endColumn < 0)
            {
                return;
            }

            AddColorInsideLineRegion(insideLineRegions, file, color, line, 0, endColumn);
        }

        public static void CalculateRegionsInsideLine(DiffInsideLineRegions insideLineRegions,
            IDiffComparable leftFile, IDiffComparable rightFile,
            ArgbColor leftColor, ArgbColor rightColor,
            DiffCollection differencesInsideDiff, int leftLine, int rightLine)
        {
            // Null or empty word differences add no spans.
            if (differencesInsideDiff == null || differencesInsideDiff.Count == 0)
            {
                return;
            }

            // The value -2 marks that no run has started yet; fin+1 is then -1, which a word
            // starting at 0 or later never equals, so the first word opens a run.
            int init1 = -2;
            int fin1 = -2;
            int init2 = -2;
            int fin2 = -2;
            foreach (ItemDiff itemDif in differencesInsideDiff)
            {
                // Every type except Added has an old-side word. A word starting right after the
                // current run's end extends the run; any gap closes the run into a span and starts
                // a new one. For example, words 0..2 and 3..5 merge into 0..5, while 0..2 followed
                // by 5..7 gives two spans.
                if (itemDif.DiffType != DifferenceType.Added)
                {
                    Word word1 = itemDif.OldData as Word;

                    if (LineRangeFinder.IsLineTerminator(word1.WordContent))
                    {
                        // This continue also skips the new-side block below for the same item.
                        continue; //skipping line terminator
                    }

                    if (word1.InitialPosition != fin1 + 1)
                    {
                        if (fin1 != -2)
                        {
                            AddColorInsideLineRegion(insideLineRegions.Left, leftFile, leftColor, leftLine, init1, fin1);
                        }

                        init1 = word1.InitialPosition;
                    }

                    fin1 = word1.EndPosition;
                }

                // Every type except Removed has a new-side word, and the run is built the same way
                // as on the old side.
                if (itemDif.DiffType != DifferenceType.Removed)
                {
                    Word word2 = itemDif.NewData as Word;

                    if (LineRangeFinder.IsLineTerminator(word2.WordContent))
                    {
                        continue; //skipping line terminator
                    }

                    if (word2.InitialPosition != fin2 + 1)
                    {
                        if (fin2 != -2)
                        {
                            AddColorInsideLineRegion(insideLineRegions.Right, rightFile, rightColor, rightLine,
                                init2, fin2);
                        }

                        init2 = word2.InitialPosition;
                    }

                    fin2 = word2.EndPosition;
                }
            }

            // Flushes the last open run on each side, because the loop only emits a run when a
            // later gap closes it.
            if (init1 != -2)
            {
                AddColorInsideLineRegion(insideLineRegions.Left, leftFile, leftColor, leftLine, init1, fin1);
            }

            if (init2 != -2)
            {
                AddColorInsideLineRegion(insideLineRegions.Right, rightFile, rightColor, rightLine, init2, fin2);
            }
        }

        /// <summary>
        /// Shifts both columns by the line's trimmed whitespace count, then appends the span to the
        /// line's list, creating the list on first use so spans from several calls on one line
        /// accumulate.
        /// </summary>
        static void AddColorInsideLineRegion(Dictionary<int, List<ColorInsideLineTextRegion>> regions,
            IDiffComparable file, ArgbColor color, int line, int initialPosition, int endPosition)
        {
            int trimmedWhiteSpacesCount = GetTrimmedWhiteSpacesCount(file, line);
            var region = new ColorInsideLineTextRegion(color, initialPosition + trimmedWhiteSpacesCount,
                endPosition + trimmedWhiteSpacesCount);

            List<ColorInsideLineTextRegion> lineRegions;
            if (regions.TryGetValue(line, out lineRegions))
            {
                lineRegions.Add(region);
            }
            else
            {
                lineRegions = new List<ColorInsideLineTextRegion>();
                lineRegions.Add(region);
                regions.Add(line, lineRegions);
            }
        }

        /// <summary>
        /// Any file that is not a DiffComparableContent is cast to TextFile, so any other
        /// IDiffComparable type throws InvalidCastException here.
        /// </summary>
        static int GetTrimmedWhiteSpacesCount(IDiffComparable file, int line)
        {
            if (file is DiffComparableContent)
            {
                return ((DiffComparableContent)file).GetTrimmedWhiteSpacesCount(line);
            }

            return ((TextFile)file).GetTrimmedWhiteSpacesCount(line);
        }
    }
}
