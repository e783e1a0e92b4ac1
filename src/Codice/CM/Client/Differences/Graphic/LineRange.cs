/*
 * Describes one line of a text buffer by character offsets: where it starts, where its content
 * ends, and where it ends once its line terminator is included.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class LineRange
    {
        public int StartOffset
        {
            get { return mStartOffset; }
        }

        public int EndOffset
        {
            get { return mEndOffset; }
        }

        public int EndOffsetIncludingLineTerminator
        {
            get { return mEndOffsetIncludingLineTerminator; }
        }

        public LineRange(
            int startOffset,
            int endOffset,
            int endOffsetIncludingLineTerminator)
        {
            mStartOffset = startOffset;
            mEndOffset = endOffset;
            mEndOffsetIncludingLineTerminator = endOffsetIncludingLineTerminator;
        }

        /// <summary>
        /// Both ends are inclusive, so a position equal to EndOffset still counts as inside. For
        /// example, range 0..5 contains positions 0 through 5.
        /// </summary>
        public bool Contains(int position)
        {
            return mStartOffset <= position
                && !(mEndOffset < position);
        }

        int mStartOffset;
        int mEndOffset;
        int mEndOffsetIncludingLineTerminator;
    }
}
