/*
 * Bundles what a diff view draws: the original line mapping and diff regions, plus a second
 * mapping and region set. The second pair starts as Clone results of the originals and can be
 * replaced through setters without replacing the originals.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffDrawingInfo
    {
        /// <summary>
        /// Mapping and DiffRegions expose the working copies, while OriginalMapping and
        /// OriginalDiffRegions expose what the constructor received.
        /// </summary>
        public VirtualLinesMapping Mapping
        {
            get { return mCollapsedMapping; }
            set { mCollapsedMapping = value; }
        }

        public DiffRegions DiffRegions
        {
            get { return mCollapsedDiffRegions; }
            set { mCollapsedDiffRegions = value; }
        }

        public DiffInsideLineRegions InsideLineRegions
        { get { return mInsideLineRegions; } }

        public VirtualLinesMapping OriginalMapping
        {
            get { return mMapping; }
            set { mMapping = value; }
        }

        public DiffRegions OriginalDiffRegions
        { get { return mDiffRegions; } }

        /// <summary>
        /// Reads the original regions, so it is true when either side has at least one region,
        /// whatever the working copies hold.
        /// </summary>
        public bool HasDifferences
        {
            get
            {
                return mDiffRegions.Left.Count > 0 ||
                       mDiffRegions.Right.Count > 0;
            }
        }

        public bool IsSemanticDiff;
        public MoveDrawingInfo MoveInfo;
        public object DiffIcons;
        public DiffIconsData DiffIconsData;

        public DiffDrawingInfo(
            VirtualLinesMapping mapping,
            DiffRegions diffRegions,
            DiffInsideLineRegions insideLineRegions)
        {
            mMapping = mapping;
            mDiffRegions = diffRegions;
            mInsideLineRegions = insideLineRegions;

            mCollapsedMapping = VirtualLinesMapping.Clone(mapping);
            mCollapsedDiffRegions = DiffRegions.Clone(diffRegions);
            MoveInfo = new MoveDrawingInfo();
        }

        VirtualLinesMapping mCollapsedMapping;
        DiffRegions mCollapsedDiffRegions;

        VirtualLinesMapping mMapping;
        DiffRegions mDiffRegions;
        DiffInsideLineRegions mInsideLineRegions;
    }
}
