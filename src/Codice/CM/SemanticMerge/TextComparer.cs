/*
 * Decides whether two text blocks count as equal under a set of CompareOptions flags and Settings.
 * Compare is the entry point: identical strings return at once, and otherwise one strategy is
 * chosen in priority order. Format-insensitive comparison comes first, then
 * indentation-insensitive, then plain or blank-edge-trimmed line comparison. The line-based paths
 * split text with GetLines, which drops only leading and trailing blank lines when
 * IgnoreEmptyLines is set, so blank lines between content still count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;

namespace Codice.CM.SemanticMerge
{
    public static class TextComparer
    {
        /// <summary>
        /// TabSpaces is how many spaces a tab expands to in indentation comparisons;
        /// IncludeFormatChange set to false makes Compare ignore indent, edge blank lines and
        /// format.
        /// </summary>
        public class Settings
        {
            public Settings(int tabSpaces, bool bIncludeFormatChange)
            {
                TabSpaces = tabSpaces;
                IncludeFormatChange = bIncludeFormatChange;
            }

            public int TabSpaces;
            public bool IncludeFormatChange;
        }

        public enum IndentSide
        {
            None,
            Left,
            Right
        }

        /// <summary>
        /// Holds the result of GetIndent: which side carries the extra leading whitespace, and by
        /// how many columns after tab expansion.
        /// </summary>
        public class Indentation
        {
            /// <summary>
            /// GetIndent returns this shared instance when either side has no lines; side None
            /// means no line is unindented.
            /// </summary>
            public static Indentation Empty = new Indentation(IndentSide.None, 0);

            internal Indentation(IndentSide side, int indentLength)
            {
                this.IndentSide = side;
                IndentLength = indentLength;
            }

            public IndentSide IndentSide { get; set; }

            public int IndentLength { get; set; }
        }

        public static bool Compare(
            string string1,
            string string2,
            CompareOptions options,
            Settings settings,
            IFormatter formatter)
        {
            // Compares by string equality, so two nulls are equal here before any option is looked
            // at.
            if (string1 == string2)
                return true;

            // Without format changes the three ignore flags are forced on, which routes to
            // CompareIgnoreFormat below because IgnoreFormat is checked first.
            if(!settings.IncludeFormatChange)
                options = options | CompareOptions.IgnoreIndent | CompareOptions.IgnoreEmptyLines | CompareOptions.IgnoreFormat;

            // Only one strategy runs, so with IgnoreFormat set, IgnoreIndent is not applied
            // separately.
            if (HasFlagEnabled(options, CompareOptions.IgnoreFormat))
                return CompareIgnoreFormat(string1, string2, options, formatter);

            if (HasFlagEnabled(options, CompareOptions.IgnoreIndent))
                return CompareIgnoreIndent(string1, string2, options, settings.TabSpaces);

            return StandardCompare(string1, string2, options);
        }

        /// <summary>
        /// Whitespace-only lines count as empty; for example, "  \t" is empty.
        /// </summary>
        internal static bool IsEmptyLine(string line)
        {
            return line.Trim() == string.Empty;
        }

        internal static bool StandardCompare(
            string string1,
            string string2,
            CompareOptions options)
        {
            // Without IgnoreEmptyLines this is exact string equality, line endings included.
            if(!HasFlagEnabled(options, CompareOptions.IgnoreEmptyLines))
                return string1 == string2;

            // Splitting with StringReader.ReadLine accepts \n, \r and \r\n alike, so "a\r\nb"
            // equals "a\nb" on this path, but whitespace within lines still matters.
            IList<string> leftLines = GetLines(string1, options);
            IList<string> rightLines = GetLines(string2, options);

            if (leftLines.Count != rightLines.Count)
                return false;

            for(int index = 0; index < leftLines.Count; index++)
            {
                if (leftLines[index] != rightLines[index])
                    return false;
            }

            return true;
        }

        static bool CompareIgnoreFormat(
            string leftString,
            string rightString,
            CompareOptions options,
            IFormatter formatter)
        {
            SemanticTimer.Get().StartTimer(SemanticTimer.Type.TextComparer_CompareIgnoreFormat);

            // With no formatter, whitespace and line endings are ignored through the diff engine;
            // with one, the formatter normalizes both sides first.
            bool compareResult = (formatter == null) ?
                CompareIgnoringEolAndWhiteSpaces(
                    leftString, rightString, options) :
                CompareFormattingStrings(
                    leftString, rightString, options, formatter);

            SemanticTimer.Get().StopTimer(SemanticTimer.Type.TextComparer_CompareIgnoreFormat);
            return compareResult;
        }

        static bool CompareIgnoringEolAndWhiteSpaces(
            string leftString,
            string rightString,
            CompareOptions options)
        {
            // The diff path runs only without IgnoreEmptyLines; with the flag set, CompareLines
            // trims edge blank lines and each line instead.
            if(!HasFlagEnabled(options, CompareOptions.IgnoreEmptyLines))
            {
                ComparisonMethodTypes comparisonMethodType =
                    ComparisonMethodTypes.IgnoreEolWhiteSpaces;

                var diff = TextDiffInfoCalculator.CalculateDifferences(
                    new DiffComparableContent(
                        DiffContent.Build(leftString), comparisonMethodType),
                    new DiffComparableContent(
                        DiffContent.Build(rightString), comparisonMethodType),
                    comparisonMethodType);

                // A null or an empty difference list both mean no changes were found.
                return diff == null || diff.Count == 0;
            }

            return CompareLines(leftString, rightString, options);
        }

        static bool CompareFormattingStrings(
            string leftString,
            string rightString,
            CompareOptions options,
            IFormatter formatter)
        {
            string formattedStrLeft = formatter.Format(leftString);
            string formattedStrRight = formatter.Format(rightString);

            // Identical formatter output returns at once; otherwise lines are compared trimmed, so
            // output that differs only in leading or trailing spaces still matches.
            if (formattedStrLeft == formattedStrRight)
                return true;

            return CompareLines(formattedStrLeft, formattedStrRight, options);
        }

        /// <summary>
        /// Returns true when both sides have the same number of lines and each pair matches after
        /// Trim; "  x = 1;" and "x = 1;  " match, but "x=1;" and "x = 1;" do not.
        /// </summary>
        static bool CompareLines(
            string leftString,
            string rightString,
            CompareOptions options)
        {
            IList<string> leftLines = GetLines(leftString, options);
            IList<string> rightLines = GetLines(rightString, options);

            if (leftLines.Count != rightLines.Count)
                return false;

            for(int index = 0; index < leftLines.Count; index++)
            {
                string leftLine = leftLines[index].Trim();
                string wightLine = rightLines[index].Trim();

                if (leftLine != wightLine)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Removes one uniform indentation shift between the sides: the side with deeper
        /// indentation on its first non-blank line loses that many leading columns from each line
        /// before exact comparison.
        /// </summary>
        static bool CompareIgnoreIndent(
            string leftString,
            string rightString,
            CompareOptions options,
            int tabSpaces)
        {
            // Two nulls count as equal, and one null as different.
            if (leftString == null)
                return rightString == null;

            if (rightString == null)
                return false;

            List<string> leftLines = GetLines(leftString, options);
            List<string> rightLines = GetLines(rightString, options);

            // Different line counts fail before any indentation work.
            if (leftLines.Count != rightLines.Count)
                return false;

            TextComparer.Indentation indent = GetIndent(leftLines, rightLines, tabSpaces);

            for (int index = 0; index < leftLines.Count; index++)
            {
                // Tabs are expanded everywhere in the line, not just in leading whitespace, so the
                // comparison below treats tabs and spaces alike.
                string leftLine = ReplaceTabs(leftLines[index], tabSpaces);
                string rightLine = ReplaceTabs(rightLines[index], tabSpaces);

                // Only one side is unindented; side None leaves both lines unchanged.
                switch (indent.IndentSide)
                {
                    case TextComparer.IndentSide.Left:
                        leftLine = UnindentLine(indent.IndentLength, leftLine);
                        break;

                    case TextComparer.IndentSide.Right:
                        rightLine = UnindentLine(indent.IndentLength, rightLine);
                        break;
                }

                if (leftLine != rightLine)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Measures the shift from the first non-blank line of each side after tab expansion. For
        /// example, left "\tfoo" with tabSpaces 4 against right "        foo" gives 4 and 8
        /// columns, so the result is Right with length 4.
        /// </summary>
        public static Indentation GetIndent(
            List<string> leftLines, List<string> rightLines, int tabSpaces)
        {
            if (leftLines.Count == 0 || rightLines.Count == 0)
                return TextComparer.Indentation.Empty;

            string refLeft = GetReferenceLine(leftLines);
            string refRight = GetReferenceLine(rightLines);

            string leadingWhitespacesLeft = ReplaceTabs(GetLeadingWhitespaces(refLeft), tabSpaces);
            string leadingWhitespacesRight = ReplaceTabs(GetLeadingWhitespaces(refRight), tabSpaces);

            int indentLength = Math.Abs(leadingWhitespacesLeft.Length - leadingWhitespacesRight.Length);
            // Equal depths give Right with length 0, and UnindentLine then returns the line
            // unchanged because Substring(0) keeps it whole.
            IndentSide side = leadingWhitespacesLeft.Length > leadingWhitespacesRight.Length ? IndentSide.Left : IndentSide.Right;

            return new Indentation(side, indentLength);
        }

        /// <summary>
        /// A null text gives an empty list rather than throwing, and a final newline produces no
        /// extra empty line because ReadLine stops at the end of the text.
        /// </summary>
        public static List<string> GetLines(string text, CompareOptions options)
        {
            List<string> lines = new List<string>();

            if (text == null)
                return lines;

            using (StringReader reader = new StringReader(text))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            // Only blank lines at the start and end are removed here.
            if (HasFlagEnabled(options, CompareOptions.IgnoreEmptyLines))
                return RemoveEmptyLines(lines);

            return lines;
        }

        /// <summary>
        /// Returns the first line that isn't whitespace-only; an all-blank list gives an empty
        /// string, whose leading whitespace length is 0.
        /// </summary>
        static string GetReferenceLine(List<string> lineList)
        {
            foreach (string line in lineList)
            {
                if (!IsEmptyLine (line))
                    return line;
            }

            return string.Empty;
        }

        /// <summary>
        /// Captures the leading whitespace run of the line; a line without one yields an empty
        /// group, so GetIndent measures 0.
        /// </summary>
        static string GetLeadingWhitespaces(string line)
        {
            return Regex.Match(line, @"^([\s\t]+)").Groups[1].Value;
        }

        static string ReplaceTabs(string s, int tabSpaces)
        {
            // Each tab becomes exactly tabSpaces spaces regardless of column, so a tab after two
            // spaces is still tabSpaces wide.
            return s.Replace("\t", new string(' ', tabSpaces));
        }

        static bool HasFlagEnabled(
            CompareOptions options,
            CompareOptions option)
        {
            // True only when every bit of option is set in options.
            return (options & option) == option;
        }

        /// <summary>
        /// Strips indentLength characters only when the line starts with at least that much
        /// whitespace; shorter or less-indented lines are kept whole. With length 4, "      x"
        /// becomes "  x", but "  x" is left alone.
        /// </summary>
        static string UnindentLine(int indentLength, string line)
        {
            if (line.Length < indentLength)
                return line;

            // The caller has already expanded tabs, so each leading whitespace character counted
            // here is one column.
            int nLeadingSpaces = line.Length - line.TrimStart().Length;

            if (nLeadingSpaces < indentLength)
                return line;

            return line.Substring(indentLength);
        }

        /// <summary>
        /// Trims blank lines from both ends and returns a new list; a null list gives null, and an
        /// empty or all-blank list gives an empty one.
        /// </summary>
        public static List<string> RemoveEmptyLines(
            List<string> lines)
        {
            if (lines == null)
                return null;

            int startLine = 0;
            int endLine = lines.Count - 1;

            // startLine stops before endLine so the second loop still has a line to check; with
            // three blank lines, startLine stops at 2, endLine drops to 1, and GetRange(2, 0) is
            // empty.
            while (startLine < endLine && string.IsNullOrWhiteSpace(lines[startLine]))
                startLine++;

            while (endLine >= startLine && string.IsNullOrWhiteSpace(lines[endLine]))
                endLine--;

            // The count is endLine - startLine + 1; for the lines "", "a", "b", "", startLine is 1
            // and endLine is 2, giving "a" and "b".
            return lines.GetRange(startLine, (endLine - startLine) + 1);
        }
    }
}
