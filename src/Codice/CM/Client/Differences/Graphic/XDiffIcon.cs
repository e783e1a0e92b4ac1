/*
 * Immutable record that ties an XDiffContent to a left and a right line number; MoveDrawingInfo
 * keeps a list of these.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class XDiffIcon
    {
        public XDiffContent ContentToDiff
        {
            get { return mContentToDiff; }
        }

        public int LeftLine
        {
            get { return mLeftLine; }
        }

        public int RightLine
        {
            get { return mRightLine; }
        }

        /// <summary>
        /// Stores the arguments exactly as given, with no check tying the line numbers to the
        /// content.
        /// </summary>
        public XDiffIcon(XDiffContent contentToDiff, int leftLine, int rightLine)
        {
            mContentToDiff = contentToDiff;
            mLeftLine = leftLine;
            mRightLine = rightLine;
        }

        XDiffContent mContentToDiff;
        int mLeftLine;
        int mRightLine;
    }
}
