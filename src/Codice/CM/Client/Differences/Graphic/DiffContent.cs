/*
 * Stores a file's raw text together with one LineRange per line, and serves lines and spans as
 * substrings of that text. Each range gives a start offset, an end offset before the terminator
 * and an end offset after it. Build derives the ranges with LineRangeFinder. UpdateContent swaps
 * text and ranges together, so both must describe the same text.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffContent : IDiffContent
    {
        public string TextFile { get { return mRawTextFile; } }
        public System.Collections.Generic.List<LineRange> LineRanges
        { get { return mLineRanges; } }

        public void UpdateContent(
            string rawTextFile,
            System.Collections.Generic.List<LineRange> lineRanges)
        {
            mRawTextFile = rawTextFile;
            mLineRanges = lineRanges;
        }

        public static DiffContent Build(string rawTextFile)
        {
            return new DiffContent(
                rawTextFile,
                LineRangeFinder.GetLineRanges(rawTextFile));
        }

        string IDiffContent.Text
        {
            get { return mRawTextFile; }
        }

        int IDiffContent.NumLines
        {
            get { return mLineRanges.Count; }
        }

        string IDiffContent.GetLineText(int line)
        {
            LineRange range = mLineRanges[line];

            return mRawTextFile.Substring(
                range.StartOffset,
                range.EndOffset - range.StartOffset);
        }

        string IDiffContent.GetLineTerminator(int line)
        {
            LineRange range = mLineRanges[line];

            return mRawTextFile.Substring(
                range.EndOffset,
                range.EndOffsetIncludingLineTerminator - range.EndOffset);
        }

        string IDiffContent.GetLineTextIncludingLineTerminator(int line)
        {
            LineRange range = mLineRanges[line];

            return mRawTextFile.Substring(
                range.StartOffset,
                range.EndOffsetIncludingLineTerminator - range.StartOffset);
        }

        /// <summary>
        /// Both line indexes are inclusive, and the end line's terminator is included; with the
        /// ranges above, GetTextRange(0,1) returns all six characters.
        /// </summary>
        string IDiffContent.GetTextRange(int initialLine, int endLine)
        {
            LineRange initialLineRange = mLineRanges[initialLine];
            LineRange endLineRange = mLineRanges[endLine];

            return mRawTextFile.Substring(
                initialLineRange.StartOffset,
                endLineRange.EndOffsetIncludingLineTerminator - initialLineRange.StartOffset);
        }

        /// <summary>
        /// Private, so instances come only from Build, which computes the ranges.
        /// </summary>
        DiffContent(
            string rawTextFile,
            System.Collections.Generic.List<LineRange> lineRanges)
        {
            mRawTextFile = rawTextFile;
            mLineRanges = lineRanges;
        }

        string mRawTextFile;
        System.Collections.Generic.List<LineRange> mLineRanges;
    }
}
