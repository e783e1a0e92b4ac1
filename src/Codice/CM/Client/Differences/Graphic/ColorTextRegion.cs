/*
 * Extends the line span of TextRegion with a fill color, an optional border color and two flags
 * that mark conflict-contributor and moved-lane regions.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class ColorTextRegion : TextRegion
    {
        public ArgbColor Color
        {
            get { return mColor; }
            set { mColor = value; }
        }

        public ArgbColor BorderColor
        {
            get { return mBorderColor; }
            set { mBorderColor = value; }
        }

        public bool IsConflictContributorRegion
        {
            get { return mIsConflictContributorRegion; }
            set { mIsConflictContributorRegion = value; }
        }

        public bool IsMovedLaneRegion
        {
            get { return mIsMovedLaneRegion; }
            set { mIsMovedLaneRegion = value; }
        }

        /// <summary>
        /// BorderColor keeps its default value and both flags start false until set.
        /// </summary>
        public ColorTextRegion(int initialLine, int endLine, ArgbColor color)
            : base(initialLine, endLine)
        {
            mColor = color;
        }

        public ColorTextRegion(
            int initialLine, int endLine,
            ArgbColor color, ArgbColor borderColor)
            : this(initialLine, endLine, color)
        {
            mBorderColor = borderColor;
        }

        /// <summary>
        /// Builds a new region from InitialLine, EndLine and Color, then copies Visible and
        /// IsMovedLaneRegion. In the copy, BorderColor and IsConflictContributorRegion keep the
        /// defaults of the three-argument constructor.
        /// </summary>
        public ColorTextRegion Clone()
        {
            ColorTextRegion colorTextRegion = new ColorTextRegion(
                InitialLine, EndLine, Color);
            colorTextRegion.Visible = Visible;
            colorTextRegion.IsMovedLaneRegion = IsMovedLaneRegion;

            return colorTextRegion;
        }

        ArgbColor mColor;
        ArgbColor mBorderColor;
        bool mIsConflictContributorRegion;
        bool mIsMovedLaneRegion;
    }
}
