/*
 * Represents a move as a Difference whose inherited fields (path, parent id and revision info)
 * describe the destination, while its own fields hold the source path, source parent id and source
 * revision. Its status is always Moved, and it has no base revision or base protection, so it
 * reports no content or protection change.
 */
using System;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Class to serialize and deserialize a moved item
    /// </summary>
    [Serializable]
    public class DiffMoved : Difference
    {
        /// <summary>
        /// Uses the same RevisionInfo for source and destination.
        /// </summary>
        public DiffMoved(
            RevisionInfo revInfo, int itemFSProtection,
            string srcPath, long srcParentItemId, 
            string dstPath, long dstParentItemId):
                this (revInfo, revInfo, itemFSProtection, srcPath, srcParentItemId, dstPath, dstParentItemId)
        {
        }
        
        public DiffMoved(
            RevisionInfo srcRevInfo, RevisionInfo dstRevInfo, int itemFSProtection,
            string srcPath, long srcParentItemId, 
            string dstPath, long dstParentItemId) :
            base(dstRevInfo, itemFSProtection, dstPath, dstParentItemId, DiffNodeStatus.Moved, null, CLEANED_BASE_ITEM_FS)
        {
            mSrcPath = srcPath;
            mSrcParentItemId = srcParentItemId;
            mSrcRevInfo = srcRevInfo;
        }

        public RevisionInfo SrcRevInfo
        {
            get { return mSrcRevInfo; }
        }
        
        public RevisionInfo DstRevInfo
        {
            get { return mRevInfo; }
        }
        
        public string SrcPath
        {
            get { return mSrcPath; }
        }

        public long SrcParentItemId
        {
            get { return mSrcParentItemId; }
        }

        public string DstPath
        {
            get { return mPath; }
        }

        public long DstParentItemId
        {
            get { return mParentItemId; }
        }

        /// <summary>
        /// Replaces only the source path; the destination is changed through the base SetPath or
        /// UpdatePath.
        /// </summary>
        public void SetSourcePath(string path)
        {
            mSrcPath = path;
        }

        /// <summary>
        /// Prefixes both paths, so the source and destination stay under the same root.
        /// </summary>
        public override void AppendPath(string path)
        {
            mSrcPath = path + mSrcPath;
            mPath = path + mPath;
        }

        string mSrcPath;
        RevisionInfo mSrcRevInfo;
        long mSrcParentItemId;
    }
}
