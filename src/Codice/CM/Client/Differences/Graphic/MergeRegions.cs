/*
 * Holds block-level colored regions for four merge panes: source, base, destination and result.
 * Each is a list that the constructor creates empty and that callers fill in place through the
 * read-only properties.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MergeRegions
    {
        public List<ColorTextRegion> Src
        {
            get { return mSrc; }
        }

        public List<ColorTextRegion> Base
        {
            get { return mBase; }
        }

        public List<ColorTextRegion> Dst
        {
            get { return mDst; }
        }

        public List<ColorTextRegion> Result
        {
            get { return mResult; }
        }

        public MergeRegions()
        {
            mSrc = new List<ColorTextRegion>();
            mBase = new List<ColorTextRegion>();
            mDst = new List<ColorTextRegion>();
            mResult = new List<ColorTextRegion>();
        }

        List<ColorTextRegion> mSrc;
        List<ColorTextRegion> mBase;
        List<ColorTextRegion> mDst;
        List<ColorTextRegion> mResult;
    }
}
