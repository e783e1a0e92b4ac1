using System;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Serialization;
using System.IO;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Base class to serialize and deserialize a difference
    /// </summary>
    [Serializable]
    public abstract class Difference
    {
        /// <summary>
        /// Backed by a byte, so new values must stay within 0..255.
        /// </summary>
        public enum DiffNodeStatus : byte { Added, Deleted, Moved, Changed };
        
        public abstract void AppendPath(string path);

        protected Difference(
            RevisionInfo revInfo, int itemFSProtection, string path, long parentItemId,
            DiffNodeStatus status, 
            RevisionInfo baseRevInfo, int baseItemFSProtection)
        {
            mRevInfo = revInfo;
            mItemFSProtection = itemFSProtection;
            mPath = path;
            mStatus = status;
            mBaseRev = baseRevInfo;
            mParentItemId = parentItemId;
            mBaseItemFSProtection = baseItemFSProtection;
        }

        public RevisionInfo Base
        {
            get { return mBaseRev; }
        }

        public string Path
        {
            get { return mPath; }
        }

        public long ParentItemId
        {
            get { return mParentItemId; }
        }

        public DiffNodeStatus Status
        {
            get { return mStatus; }
        }

        public RevisionInfo RevInfo
        {
            get { return mRevInfo; }
        }

        public virtual object ItemId
        {
            get
            {
                if (mRevInfo == null)
                    return -1;

                return mRevInfo.ItemId;
            }
        }

        public virtual bool IsDirectory
        {
            // Throws when mRevInfo is null; subclasses without revision info must override this.
            get { return mRevInfo.Type == EnumRevisionType.enDirectory; }
        }

        public bool IsItemFSProtectionChanged
        {
            get
            {
                // A cleaned base means no protection change, whatever the current protection is.
                if (mBaseItemFSProtection == CLEANED_BASE_ITEM_FS)
                    return false;

                return mBaseItemFSProtection != mItemFSProtection;
            }
        }

        public void SetRevisionInfo(RevisionInfo revInfo)
        {
            mRevInfo = revInfo;
        }

        public void SetPath(string path)
        {
            mPath = path;
        }

        public void SetItemFSProtection(int itemFSProtection)
        {
            mItemFSProtection = itemFSProtection;
        }

        /// <summary>
        /// This method clean base item protection to appropriately
        /// determine if the node or item has other changes also.
        /// 
        /// This is needed for the methods 
        ///    - IsContentChanged
        ///    - OnlyChangedItemFsProtection
        ///    
        /// that could be called multiple times and it can lead to 
        /// false positives if base protection is not cleaned up.      
        /// </summary>
        public void CleanItemFsProtectionChange()
        {
            mBaseItemFSProtection = CLEANED_BASE_ITEM_FS;
        }

        public virtual bool IsContentChanged
        {
            get { return mBaseRev != null; }
        }

        /// <summary>
        /// This method checks if the diff is a change with only
        /// changes in the item file system protection.
        ///
        /// This can be useful to filter these diffs and not try to
        /// apply them because they will always fail.
        /// 
        /// If CleanItemFsProtectionChange() is called, this operation will
        /// always return false.
        /// </summary>
        public bool OnlyChangedItemFsProtection
        {
            get { return IsItemFSProtectionChanged && !IsContentChanged; }
        }

        /// <summary>
        /// This method clean content changes to appropriately
        /// determine if the node or item has other changes also.
        /// 
        /// This is needed for the methods 
        ///    - IsContentChanged
        ///    - OnlyChangedItemFsProtection
        ///    
        /// that could be called multiple times and it can lead to 
        /// false positives if base protection is not cleaned up.
        /// </summary>
        public virtual void CleanContentChange()
        {
            mBaseRev = null;
        }

        public int ItemFSProtection
        {
            get { return mItemFSProtection; }
        }

        public int BaseItemFSProtection
        {
            get { return mBaseItemFSProtection; }
        }

        public void UpdatePath(string newPath)
        {
            mPath = newPath;
        }
        
        /// <summary>
        /// Negative sentinel so it cannot be confused with a real protection value or the -1
        /// default of mItemFSProtection.
        /// </summary>
        public const int CLEANED_BASE_ITEM_FS = -2;

        protected string mPath;
        protected RevisionInfo mBaseRev;
        protected RevisionInfo mRevInfo;
        protected DiffNodeStatus mStatus;

        protected long mParentItemId;

        protected int mItemFSProtection = -1;
        protected int mBaseItemFSProtection = CLEANED_BASE_ITEM_FS;
    }
}
