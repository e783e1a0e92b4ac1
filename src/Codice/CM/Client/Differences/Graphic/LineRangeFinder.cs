/*
 * Splits text into LineRange entries and answers offset-to-line questions over that list.
 * GetLineRanges walks the text once and treats \r\n, a lone \r and a lone \n each as one
 * terminator, producing ranges in ascending order. GetLineNumber and GetLinesInSelection then scan
 * that list from the start, and the early stop in GetLinesInSelection relies on this ascending
 * order.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Client.Differences.Graphic
{
    public static class LineRangeFinder
    {
        /// <summary>
        /// Returns an empty list for null. For any other input, including an empty string, the
        /// final unterminated segment is always appended, so "a\nb" yields (0,1,2) and (2,3,3), and
        /// "a\n" yields a trailing empty range (2,2,2).
        /// </summary>
        public static List<LineRange> GetLineRanges(string text)
        {
            List<LineRange> result = new List<LineRange>();

            if (text == null)
                return result;

            int t0 = Environment.TickCount;

            int lineStartOffset = 0;
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];

                if (c == EOL_N)
                {
                    result.Add(new LineRange(
                        lineStartOffset, i, i + 1));

                    lineStartOffset = i + 1;
                    continue;
                }

                if (c == EOL_R)
                {
                    // A \r\n pair is one terminator: EndOffsetIncludingLineTerminator covers both
                    // characters, and the extra i++ stops the \n from closing a second line.
                    if (i + 1 < text.Length
                        && text[i + 1] == EOL_N)
                    {
                        result.Add(new LineRange(
                            lineStartOffset, i, i + 2));

                        lineStartOffset = i + 2;
                        i++;
                        continue;
                    }

                    result.Add(new LineRange(
                        lineStartOffset, i, i + 1));

                    lineStartOffset = i + 1;
                    continue;
                }
            }

                mLog.DebugFormat(
                    "LineRangeFinder.GetLineRanges: {0} ms",
                    Environment.TickCount - t0);

            result.Add(new LineRange(
                lineStartOffset, text.Length, text.Length));

            return result;
        }

        /// <summary>
        /// True for exactly \r\n or for any non-empty string whose first character is \r or \n;
        /// null and empty strings give false.
        /// </summary>
        public static bool IsLineTerminator(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            return text == EOL_RN
                || text[0] == EOL_R
                || text[0] == EOL_N;
        }

        /// <summary>
        /// Collects the indexes of lines that touch the selection. The scan stops at the first line
        /// starting past the selection's EndOffsetIncludingLineTerminator, after that line has
        /// itself been tested.
        /// </summary>
        public static List<int> GetLinesInSelection(
            List<LineRange> lineRanges,
            LineRange selection)
        {
            List<int> result = new List<int>();

            for (int i = 0; i < lineRanges.Count; i++)
            {
                if (LineRangeContainsSelection(lineRanges[i], selection))
                    result.Add(i);

                if (lineRanges[i].StartOffset
                    > selection.EndOffsetIncludingLineTerminator)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns the index of the first range containing offset, or -1 for a null list or an
        /// offset that no range contains.
        /// </summary>
        public static int GetLineNumber(
            List<LineRange> ranges, int offset)
        {
            if (ranges == null)
                return -1;

            for (int i = 0; i < ranges.Count; i++)
            {
                if (ranges[i].Contains(offset))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// A line matches if it holds either end of the selection, or if it lies strictly between
        /// the selection's start and end offsets.
        /// </summary>
        static bool LineRangeContainsSelection(
            LineRange lineRange, LineRange selection)
        {
            if (lineRange.Contains(selection.StartOffset))
                return true;

            if (lineRange.Contains(selection.EndOffset))
                return true;

            if (lineRange.StartOffset > selection.StartOffset
                && lineRange.EndOffset < selection.EndOffset)
                return true;

            return false;
        }

        static readonly ILog mLog = LogManager.GetLogger("Mergetool");

        const string EOL_RN = "\r\n";
        const char EOL_R = '\r';
        const char EOL_N = '\n';
    }
}
