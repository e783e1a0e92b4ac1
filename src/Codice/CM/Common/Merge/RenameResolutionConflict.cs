/*
 * Adds a third resolution: renaming the destination, which applies the source difference plus a
 * DiffMoved built from the destination difference and the new name, and undoes nothing.
 */
using System.Collections;

namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public abstract class RenameResolutionConflict : KeepSrcDstResolutionConflict, IRenameResolution
    {
        internal DiffMoved DestinationRenameToApply
        {
            get { return mDestinationRenameToApply; }
            set { mDestinationRenameToApply = value; }
        }

        public void RenameDestination(string newName)
        {
            bIsResolved = true;

            mOpToApply = mSrcDiff;
            mOpToUndo = null;

            mDestinationRenameToApply = MergePathOperations.RenameDestination(mDstDiff, newName);
        }

        public override bool HasOperationsToApply()
        {
            return mOpToApply != null || mDestinationRenameToApply != null;
        }

        public override bool HasDestinationResolution()
        {
            // A pending destination rename also means the destination is being changed, so both
            // must be absent.
            return mOpToApply == null && mDestinationRenameToApply == null;
        }

        public override IList GetOperationsToApply()
        {
            ArrayList ops = new ArrayList();
            // The rename comes first in the list, ahead of the source operation.
            if (mDestinationRenameToApply != null)
            {
                ops.Add(mDestinationRenameToApply);
            }

            if (mOpToApply != null)
            {
                ops.Add(mOpToApply);
            }

            return ops;
        }

        public override void SetAsUnsolved()
        {
            base.SetAsUnsolved();
            // Also drops the pending rename; otherwise HasOperationsToApply would stay true after
            // unsolving.
            mDestinationRenameToApply = null;
        }

        DiffMoved mDestinationRenameToApply;
    }
}
