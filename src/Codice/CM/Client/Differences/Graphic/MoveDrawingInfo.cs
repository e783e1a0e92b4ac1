/*
 * Bundles drawing data for a moved-code view: two sets of block regions, in-line spans, icons, and
 * the icons' shared data. Everything except the XDiffIconsData struct is created empty.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MoveDrawingInfo
    {
        public DiffRegions DiffRegions;
        public DiffRegions Regions;
        public DiffInsideLineRegions InsideLineRegions;

        public List<XDiffIcon> XDiffIcons;

        public XDiffIconsData XDiffIconsData;

        public MoveDrawingInfo()
        {
            Regions = new DiffRegions();
            DiffRegions = new DiffRegions();
            InsideLineRegions = new DiffInsideLineRegions();
            XDiffIcons = new List<XDiffIcon>();
        }
    }
}
