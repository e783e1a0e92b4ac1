/*
 * Serializable record of a pending merge link: base and source changeset ids, merge type, and an
 * optional array of revision merges that can be replaced later. Equality and hashing use only the
 * two ids and the type, so links that differ only in their revision merges compare equal.
 */
using System;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// This represent a pendingmerge link in the branch operation
    /// </summary>
    [Serializable]
    public class PendingMergeLink
    {
        long mBaseChangesetId;
        long mSourceChangesetId;
        MergeType mMergeType;

        MergeChange[] mRevisionMerges;

        public long BaseChangesetId { get { return mBaseChangesetId; } }
        public long SourceChangesetId { get { return mSourceChangesetId; } }
        public MergeType MergeType { get { return mMergeType; } }
        public MergeChange[] RevisionMerges { get { return mRevisionMerges; } set { mRevisionMerges = value; } }
        /// <summary>
        /// Both a null array and an empty array count as having no revision merges.
        /// </summary>
        public bool HasRevisionMerges { get { return mRevisionMerges != null && mRevisionMerges.Length != 0; } }

        public PendingMergeLink(long baseCsetId, long sourceCsetId, MergeType mergeType)
        {
            mBaseChangesetId = baseCsetId;
            mSourceChangesetId = sourceCsetId;
            mMergeType = mergeType;
        }

        public PendingMergeLink(long baseCsetId, long sourceCsetId, MergeType mergeType, MergeChange[] revisionMerges) :
            this(baseCsetId, sourceCsetId, mergeType)
        {
            mRevisionMerges = revisionMerges;
        }

        public override bool Equals(object obj)
        {
            PendingMergeLink lobj = (obj as PendingMergeLink);

            if (lobj == null)
                return false;

            if (mBaseChangesetId != lobj.BaseChangesetId)
                return false;

            if (mSourceChangesetId != lobj.SourceChangesetId)
                return false;

            if (mMergeType != lobj.MergeType)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, so equal links hash alike: ids 10
            // and 20 with type byte 1 hash the string "10#20#1".
            string to_hash = string.Format("{0}#{1}#{2}", mBaseChangesetId, mSourceChangesetId, (byte)mMergeType);

            return to_hash.GetHashCode();
        }
    }
}
