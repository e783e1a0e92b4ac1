/*
 * Represents a span of lines by an initial line and an end line, plus a visibility flag that
 * starts true.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class TextRegion
    {
        public int InitialLine
        {
            get { return mInitialLine; }
            set { mInitialLine = value; }
        }

        public int EndLine
        {
            get { return mEndLine; }
            set { mEndLine = value; }
        }

        /// <summary>
        /// Computed as EndLine minus InitialLine, so a region with equal ends counts 0 lines and
        /// also reports IsSingleLineRegion.
        /// </summary>
        public int LineCount
        {
            get { return mEndLine - mInitialLine; }
        }

        public bool IsSingleLineRegion
        {
            get { return mInitialLine == mEndLine; }
        }

        public bool Visible
        {
            get { return mbIsVisible; }
            set { mbIsVisible = value; }
        }

        public TextRegion(int initialLine, int endLine)
        {
            mInitialLine = initialLine;
            mEndLine = endLine;
            mbIsVisible = true;
        }

        int mInitialLine;
        int mEndLine;
        bool mbIsVisible;
    }
}
