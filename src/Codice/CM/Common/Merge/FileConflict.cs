/*
 * Holds a conflict between two changed-file differences. A caller can replace the destination
 * revision and link another file conflict as its composed conflict, and the intermediate subclass
 * can also record a result revision. Base is taken from the source difference when there is one,
 * else from the destination.
 */
using System;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common.Merge
{
    [Serializable]
    public class FileConflict : MergeConflict
    {
        public FileConflict(DiffChanged src, DiffChanged dst)
        {
            mSrcDiff = src;
            mDstDiff = dst;
        }

        public DiffChanged Src
        {
            get { return mSrcDiff as DiffChanged; }
        }

        public DiffChanged Dst
        {
            get { return mDstDiff as DiffChanged; }
        }

        public RevisionInfo Base
        {
            get
            {
                // The source wins when both exist; the result is null only when both diffs are
                // null.
                if (mSrcDiff != null)
                {
                    return mSrcDiff.Base;
                }

                if (mDstDiff != null)
                {
                    return mDstDiff.Base;
                }

                return null;
            }
        }

        public void SetDestinationRevisionInfo(RevisionInfo revInfo)
        {
            // Changes the stored destination difference itself, so Dst and DstDiff show the new
            // revision afterwards.
            mDstDiff.SetRevisionInfo(revInfo);
        }

        public void SetComposedConflict(FileConflict conflict)
        {
            mComposed = conflict;
        }

        public FileConflict Composed
        {
            get { return mComposed; }
        }

        FileConflict mComposed = null;
    }

    [Serializable]
    public class IntermediateFileConflict : FileConflict
    {
        /// <summary>
        /// Copies the source and destination references of an existing conflict; its composed
        /// conflict is not carried over.
        /// </summary>
        public IntermediateFileConflict(FileConflict conflict)
            : base(conflict.Src, conflict.Dst)
        {
        }

        public IntermediateFileConflict(DiffChanged src, DiffChanged dst)
            : base(src, dst)
        {
        }

        public void SetResultRevision(RevisionInfo result)
        {
            mResultRevision = result;
        }

        public RevisionInfo ResultRevision
        {
            get { return mResultRevision; }
        }

        RevisionInfo mResultRevision;
    }
}
