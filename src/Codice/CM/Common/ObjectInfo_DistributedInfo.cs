/*
 * Serializable data records for repository objects: annotate nodes, removal and move realizations,
 * reviews and their comments, secured paths, locks and merge changes. Most expose plain public
 * fields. The lock classes, LockInfo and MergeChange instead take their values in constructors and
 * expose them through getters. Only SetNewCmPath on the two repository lock item classes and the
 * Type setter on MergeChange change anything afterwards. ReviewInfo keeps its modification time as
 * raw UTC ticks and derives a local and a UTC DateTime from them. Where no revision id is given,
 * LockRepItem and MergeChange store -1.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class AnnotateNode
    {
        public RevisionInfo RevInfo;
        /// <summary>
        /// Ancestors is an untyped list, so its element type depends on whoever fills it.
        /// </summary>
        public System.Collections.IList Ancestors;
    }

    [Serializable]
    public class RemovedRealizationInfo : RepObjectInfo
    {
        public long ItemId;
        public RevisionInfo DirRev;
        public string CmPath;
    }

    [Serializable]
    public class MoveRealizationInfo : RepObjectInfo
    {
        /// <summary>
        /// The source pair and the destination pair each hold a directory revision and a path for
        /// the same item.
        /// </summary>
        public long ItemId;

        public RevisionInfo SrcDirRev;
        public string SrcCmPath;

        public RevisionInfo DstDirRev;
        public string DstCmPath;
    }

    [Serializable]
    public class ReviewInfo : RepObjectInfo
    {
        public string Title;

        public long FIdAssignee;
        public SEID Assignee;
        public int StatusId;

        public long TargetId;
        public ObjectType TargetType;

        /// <summary>
        /// Read-only local view of the same ticks that UtcModifiedTimeStamp reads and writes.
        /// </summary>
        public System.DateTime LocalModifiedTimeStamp
        {
            get
            {
                // The ticks are unsigned, so this only catches the unset value 0, and returning
                // MinValue keeps the local conversion from shifting it.
                if (mUtcModifiedTicks <= 0)
                    return System.DateTime.MinValue;

                // The DateTime built from raw ticks has no Kind, so ToLocalTime treats it as UTC;
                // ticks for 10:00 UTC become 12:00 on a machine at UTC+2.
                return new System.DateTime((long)mUtcModifiedTicks).ToLocalTime();
            }
        }

        public System.DateTime UtcModifiedTimeStamp
        {
            get { return new System.DateTime((long)mUtcModifiedTicks); }
            // The ticks are stored as given, whatever the Kind of value, so the stored time is
            // only UTC when the caller passes a UTC value.
            set { mUtcModifiedTicks = (ulong)value.Ticks; }
        }

        /// <summary>
        /// Shared by both timestamp properties; 0 is read as not set by the local view.
        /// </summary>
        private ulong mUtcModifiedTicks;

        public ulong mDateClosed;
    }

    [Serializable]
    public class ReviewCommentInfo : RepObjectInfo
    {
        public long ReviewId;

        public long RevisionId;
        public string LocationSpec;
    }

    [Serializable]
    public class CodeReviewCommentInfo : RepObjectInfo
    {
        public long ReviewId;
        public long ParentCommentId;
        public CodeReviewCommentType Type;

        public long RevisionId;
        public string LocationSpec;

        public long ChangesetId;
        public long AppliedInChangesetId;
    }

    [Serializable]
    public class SecuredPathInfo : RepObjectInfo
    {
        public string Path;

        public string Tag;
        public long[] BrIds;        
    }

    [Serializable]
    public class ExtendedSecuredPathInfo : SecuredPathInfo
    {        
        public string[] BrNames;
    }

    [Serializable]
    public class LockRepItem
    {
        /// <summary>
        /// ItemId of the locked object
        /// </summary>
        public long ItemId
        {
            get { return mItemId; }
        }

        /// <summary>
        /// RevId of the locked object. It can be -1 if it is not know or relevant (p.e. lock by cmpath)
        /// </summary>
        public long RevId
        {
            get { return mRevId; }
        }

        /// <summary>
        /// CmPath of the locked object. It is not accurate. The user would have been renamed the object
        /// </summary>
        public string CmPath
        {
            get { return mCmPath; }
        }

        /// <summary>
        /// Locks a specific revision, taking both the item id and the revision id from revInfo.
        /// </summary>
        public LockRepItem(RevisionInfo revInfo, string cmPath)
        {
            mItemId = revInfo.ItemId;
            mRevId = revInfo.Id;
            mCmPath = cmPath;
        }

        /// <summary>
        /// Locks by item with no revision, so RevId is -1.
        /// </summary>
        public LockRepItem(long itemId, string cmPath)
        {
            mItemId = itemId;
            mRevId = -1;
            mCmPath = cmPath;
        }

        /// <summary>
        /// Only the path can change after construction; the item and revision ids stay fixed.
        /// </summary>
        public void SetNewCmPath(string cmPath)
        {
            mCmPath = cmPath;
        }

        long mItemId;
        long mRevId;
        string mCmPath;
    }

    [Serializable]
    public class ExtendedLockRepItem
    {
        public long ItemId
        {
            get { return mItemId; }
        }

        public long LoadedRevId
        {
            get { return mLoadedRevId; } // the loaded revision of the item
        }

        public long CopiedRevId
        {
            get { return mCopiedRevId; } // the copied one (the merge of the loaded and the srcs) [the lastModified]
        }

        public string CmPath
        {
            get { return mCmPath; }
        }

        /// <summary>
        /// Every value is fixed here except the path, which SetNewCmPath can replace later.
        /// </summary>
        public ExtendedLockRepItem(
            long itemId, long loadedRevId, long copiedRevId, string cmPath)
        {
            mItemId = itemId;
            mLoadedRevId = loadedRevId;
            mCopiedRevId = copiedRevId;
            mCmPath = cmPath;
        }

        public void SetNewCmPath(string cmPath)
        {
            mCmPath = cmPath;
        }

        long mItemId;
        long mLoadedRevId;
        long mCopiedRevId;
        string mCmPath;
    }

    [Serializable]
    public class LockItem
    {
        public System.Guid ItemGuid
        {
            get { return mItemGuid; }
        }

        public string CmPath
        {
            get { return mCmPath; }
        }

        /// <summary>
        /// Identifies the locked item by Guid rather than by numeric item id; neither value can
        /// change afterwards.
        /// </summary>
        public LockItem(System.Guid itemGuid, string cmPath)
        {
            mItemGuid = itemGuid;
            mCmPath = cmPath;
        }

        System.Guid mItemGuid;
        string mCmPath;
    }

    [Serializable]
    public class LockRepSource
    {
        public long BranchId;
        public string LockServer;
        public string WorkspaceName;
        /// <summary>
        /// Groups the locked items under the branch, lock server and workspace they belong to.
        /// </summary>
        public LockRepItem[] LockItems;
    }

    [Serializable]
    public class ExtendedLockRepSource
    {
        public long BranchId;
        public string LockServer;
        public string WorkspaceName;
        public ExtendedLockRepItem[] LockItems;
    }

    [Serializable]
    public class LockInfo
    {
        public LockItem ItemLock
        {
            get { return mLock;  }
        }

        public string SEIDData
        {
            get { return mSEIDData; }
        }

        public string WkName
        {
            get { return mWkName; }
        }

        /// <summary>
        /// All three values are fixed at construction and only readable afterwards.
        /// </summary>
        public LockInfo(LockItem itemLock, string seidData, string wkName)
        {
            mLock = itemLock;
            mSEIDData = seidData;
            mWkName = wkName;
        }

        LockItem mLock;
        string mSEIDData;
        string mWkName;
    }

    /// <summary>
    /// Information about the changes
    /// </summary>
    [Serializable]
    public class MergeChange
    {
        public object Item
        {
            get { return mItem; }
        }

        public long SourceRevisionId
        {
            get { return mSourceRevisionId; }
        }

        public MergeChangeType Type
        {
            get { return mType; }
            // Type is the only member of a change that can be altered after construction.
            set { mType = value; }
        }

        public MergeChange(object item, long srcRevId, MergeChangeType type)
        {
            mItem = item;
            mType = type;
            mSourceRevisionId = srcRevId;
        }

        /// <summary>
        /// No source revision is known, so SourceRevisionId is -1.
        /// </summary>
        public MergeChange(object item, MergeChangeType type)
        {
            mItem = item;
            mType = type;
            mSourceRevisionId = -1;
        }

        object mItem;
        long mSourceRevisionId;
        MergeChangeType mType;
    }
}
