/*
 * Holds two sets of paired left/right diff regions, one for source against base and one for base
 * against destination, both created empty by the constructor.
 */
namespace Codice.CM.Client.Differences.Graphic
{
    public class SplitterRegions
    {
        public DiffRegions SrcBase
        {
            get { return mSrcBase; }
        }

        public DiffRegions BaseDst
        {
            get { return mBaseDst; }
        }

        public SplitterRegions()
        {
            mSrcBase = new DiffRegions();
            mBaseDst = new DiffRegions();
        }

        DiffRegions mSrcBase;
        DiffRegions mBaseDst;
    }
}
