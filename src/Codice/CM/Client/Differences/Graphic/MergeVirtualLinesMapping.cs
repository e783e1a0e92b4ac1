/*
 * Holds one integer list for each merge pane (source, base, destination and result). Each list is
 * created empty and exposed by reference so callers append to it in place.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    public class MergeVirtualLinesMapping
    {
        public List<int> Src
        {
            get { return mSrc; }
        }

        public List<int> Base
        {
            get { return mBase; }
        }

        public List<int> Dst
        {
            get { return mDst; }
        }

        public List<int> Result
        {
            get { return mResult; }
        }

        public MergeVirtualLinesMapping()
        {
            mSrc = new List<int>();
            mBase = new List<int>();
            mDst = new List<int>();
            mResult = new List<int>();
        }

        List<int> mSrc;
        List<int> mBase;
        List<int> mDst;
        List<int> mResult;
    }
}
