/*
 * Groups the in-line highlight spans of a two-way diff, with one dictionary per side keyed by line
 * number and holding a list of spans for each line.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class DiffInsideLineRegions
    {
        /// <summary>
        /// The constructor creates both dictionaries empty and they are only exposed by reference,
        /// so callers fill them in place.
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Left
        {
            get { return mLeft; }
        }

        public Dictionary<int, List<ColorInsideLineTextRegion>> Right
        {
            get { return mRight; }
        }

        public DiffInsideLineRegions()
        {
            mLeft = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            mRight = new Dictionary<int, List<ColorInsideLineTextRegion>>();
        }

        Dictionary<int, List<ColorInsideLineTextRegion>> mLeft;
        Dictionary<int, List<ColorInsideLineTextRegion>> mRight;
    }
}
