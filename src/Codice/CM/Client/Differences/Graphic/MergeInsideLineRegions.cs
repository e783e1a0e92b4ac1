/*
 * Groups in-line highlight spans for a merge view, with one dictionary each for the source, base,
 * destination and result contents. Each dictionary is keyed by line number and holds a list of
 * spans for that line.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MergeInsideLineRegions
    {
        /// <summary>
        /// The constructor creates all four dictionaries empty, and they are exposed only by
        /// reference, so callers populate them in place rather than replacing them.
        /// </summary>
        public Dictionary<int, List<ColorInsideLineTextRegion>> Src
        {
            get { return mSrc; }
        }

        public Dictionary<int, List<ColorInsideLineTextRegion>> Base
        {
            get { return mBase; }
        }

        public Dictionary<int, List<ColorInsideLineTextRegion>> Dst
        {
            get { return mDst; }
        }

        public Dictionary<int, List<ColorInsideLineTextRegion>> Result
        {
            get { return mResult; }
        }

        public MergeInsideLineRegions()
        {
            mSrc = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            mBase = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            mDst = new Dictionary<int, List<ColorInsideLineTextRegion>>();
            mResult = new Dictionary<int, List<ColorInsideLineTextRegion>>();
        }

        Dictionary<int, List<ColorInsideLineTextRegion>> mSrc;
        Dictionary<int, List<ColorInsideLineTextRegion>> mBase;
        Dictionary<int, List<ColorInsideLineTextRegion>> mDst;
        Dictionary<int, List<ColorInsideLineTextRegion>> mResult;
    }
}
