/*
 * Keeping the source applies the source difference and undoes the destination one, keeping the
 * destination clears both, and either choice marks the conflict resolved.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public abstract class KeepSrcDstResolutionConflict : DirectoryConflict, IKeepSrcDstResolution
    {
        public virtual void KeepSource()
        {
            bIsResolved = true;

            mOpToApply = mSrcDiff;
            mOpToUndo = mDstDiff;
        }

        public virtual void KeepDestination()
        {
            bIsResolved = true;

            mOpToApply = null;
            mOpToUndo = null;
        }
    }
}
