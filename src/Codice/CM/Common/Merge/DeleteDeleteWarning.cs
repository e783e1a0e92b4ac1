/*
 * Holds a source and a destination deletion difference for a warning; unlike the conflict classes
 * it has no resolution state and exposes both only through getters.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class DeleteDeleteWarning
    {
        public DeleteDeleteWarning(
            DiffChanged srcDelete,
            DiffChanged dstDelete)
        {
            mSrcDiff = srcDelete;
            mDstDiff = dstDelete;
        }

        public DiffChanged SrcDelete
        {
            get { return mSrcDiff; }
        }

        public DiffChanged DstDelete
        {
            get { return mDstDiff; }
        }

        protected DiffChanged mSrcDiff;
        protected DiffChanged mDstDiff;
    }
}
