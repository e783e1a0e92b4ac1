/*
 * Holds one colored span inside a single text line, made of a color and a start and end column,
 * all of which can be changed after construction.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class ColorInsideLineTextRegion
    {
        /// <summary>
        /// RegionsInsideLineCalculator sets these columns already shifted by the line's trimmed
        /// whitespace count, and it treats EndColumn as inclusive.
        /// </summary>
        public int InitialColumn
        {
            get { return mInitialColumn; }
            set { mInitialColumn = value; }
        }

        public int EndColumn
        {
            get { return mEndColumn; }
            set { mEndColumn = value; }
        }

        public ArgbColor Color
        {
            get { return mColor; }
            set { mColor = value; }
        }

        public ColorInsideLineTextRegion(ArgbColor color,int initialColumn, int endColumn)
        {
            mColor = color;
            mInitialColumn = initialColumn;
            mEndColumn = endColumn;
        }

        int mInitialColumn;
        int mEndColumn;
        ArgbColor mColor;
    }
}
