/*
 * Base for directory conflicts, holding the resolution state that subclasses set: a resolved flag
 * plus at most one difference to apply and one to undo. A null operation to apply is read as the
 * destination side winning. The getters wrap each operation that is set in a new list, so callers
 * iterate the same way whatever the count. SetAsUnsolved clears all three fields.
 */
using System;
using System.Collections;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public abstract class DirectoryConflict : MergeConflict
    {
        public abstract string GetUnlocalizedName();

        public bool IsResolved()
        {
            return bIsResolved;
        }

        public virtual bool ResolutionChangesMergeResult()
        {
            return true;
        }

        public virtual bool HasDestinationResolution()
        {
            // No operation to apply means the merge keeps what the destination already has.
            return mOpToApply == null;
        }

        public virtual bool HasOperationsToApply()
        {
            return mOpToApply != null;
        }

        public bool HasOperationsToUndo()
        {
            return mOpToUndo != null;
        }

        public virtual IList GetOperationsToApply()
        {
            ArrayList ops = new ArrayList();
            if (mOpToApply != null)
            {
                ops.Add(mOpToApply);
            }
            return ops;
        }

        public virtual IList GetOperationsToUndo()
        {
            ArrayList ops = new ArrayList();
            if (mOpToUndo != null)
            {
                ops.Add(mOpToUndo);
            }
            return ops;
        }

        public Difference GetDiscardedOperationToUndo()
        {
            // Returns null when the source difference is the one being applied; in every other
            // state, including unresolved, it returns the source difference.
            if (mOpToApply == mSrcDiff)
            {
                return null;
            }

            return mSrcDiff;
        }

        public Difference GetDiscardedOperationToApply()
        {
            // Same test as above, but the fallback is the destination difference.
            if (mOpToApply == mSrcDiff)
            {
                return null;
            }

            return mDstDiff;
        }

        public virtual void SetAsUnsolved()
        {
            bIsResolved = false;
            mOpToApply = null;
            mOpToUndo = null;
        }

        internal Difference OpToApply
        {
            get { return mOpToApply; }
            set { mOpToApply = value; }
        }

        internal Difference OpToUndo
        {
            get { return mOpToUndo; }
            set { mOpToUndo = value; }
        }

        public bool SetIsResolved(bool isResolved)
        {
            return bIsResolved = isResolved;
        }

        protected Difference mOpToApply;
        protected Difference mOpToUndo;
        protected bool bIsResolved;
    }
}
