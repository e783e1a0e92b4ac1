/*
 * Collects everything a merge computes: the changes to apply, the dependencies, warnings for
 * discarded changes, and many kinds of file and directory conflicts, each kept in its own array.
 * Callers read and fill the arrays through read-only properties that hand out the live collections
 * rather than copies. Helper methods merge the directory conflict arrays into one fresh list in a
 * fixed order, and the conflict queries, counting and IsEmpty all work on that list. Clone copies
 * every collection into a new instance. InitializeForAgregation prepares most of the arrays for
 * aggregation.
 */
using Codice.CM.Common.Serialization;
using System;
using System.Collections;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Marked Serializable, so every private collection field below becomes part of the serialized
    /// form.
    /// </summary>
    [Serializable]
    public class MergeTreeResult : ICloneable
    {
        /// <summary>
        /// Returns the stored array itself, so changes made by callers show up in this result and
        /// in anything that shares it.
        /// </summary>
        public DifferenceArray SourceMoves
        {
            get { return mSourceMoves; }
        }

        public DifferenceArray DestinationMoves
        {
            get { return mDestinationMoves; }
        }

        public DifferenceArray AddsToApply
        {
            get { return mAddsToApply; }
        }

        /// <summary>
        /// This array is filled by the caller and read back through the same reference.
        /// </summary>
        public DifferenceArray MovesToApply
        {
            get { return mMovesToApply; }
        }

        public DifferenceArray DeletesToApply
        {
            get { return mDeletesToApply; }
        }

        public DifferenceArray FSProtectionsToApply
        {
            get { return mFSProtectionsToApply; }
        }

        public DifferenceArray AddDependencies
        {
            get { return mAddDependencies; }
        }

        public DifferenceArray MoveDependencies
        {
            get { return mMoveDependencies; }
        }

        public DifferenceArray DiscardedMovesWarnings
        {
            get { return mDiscardedMovesWarnings; }
        }

        public DifferenceArray DiscardedDeletesWarnings
        {
            get { return mDiscardedDeletesWarnings; }
        }

        public DifferenceArray DiscardedAddsWarnings
        {
            get { return mDiscardedAddsWarnings; }
        }

        public DifferenceArray DiscardedChangedsWarnings
        {
            get { return mDiscardedChangedsWarnings; }
        }

        public DifferenceArray DiscardedFSProtectionsWarnings
        {
            get { return mDiscardedFSProtectionsWarnings; }
        }

        /// <summary>
        /// A plain ArrayList rather than a typed array. It is excluded from IsEmpty, Count and
        /// InitializeForAgregation.
        /// </summary>
        public ArrayList DeleteDeleteWarnings
        {
            get { return mDeleteDeleteWarnings; }
        }

        public ArrayList PathInConflicWarnings
        {
            get { return mPathInConflicWarnings; }
        }

        /// <summary>
        /// This array counts toward IsEmpty but not toward Count or HasConflicts, and it is not a
        /// directory conflict.
        /// </summary>
        public MergeConflictArray FilesModifiedOnSource
        {
            get { return mFilesModifiedOnSource; }
        }

        /// <summary>
        /// Can be swapped as a whole through SetFileConflicts, the only member that replaces a
        /// collection after construction.
        /// </summary>
        public MergeConflictArray FileConflicts
        {
            get { return mFileConflicts; }
        }

        public MergeConflictArray ReadonlyXlinkConflicts
        {
            get { return mReadonlyXlinkConflicts; }
        }

        public MergeConflictArray WritableXlinkConflicts
        {
            get { return mWritableXlinkConflicts; }
        }

        public MergeConflictArray DivergentMoveConflicts
        {
            get { return mDivergentMoveConflicts; }
        }

        public MergeConflictArray CyleMoveConflicts
        {
            get { return mCyleMoveConflicts; }
        }

        public MergeConflictArray LoadedTwiceConflicts
        {
            get { return mLoadedTwiceConflicts; }
        }

        public MergeConflictArray EvilTwins
        {
            get { return mEvilTwins; }
        }

        public MergeConflictArray MovedEvilTwins
        {
            get { return mMovedEvilTwins; }
        }

        public MergeConflictArray AddMoveConflicts
        {
            get { return mAddMoveConflicts; }
        }

        public MergeConflictArray MoveAddConflicts
        {
            get { return mMoveAddConflicts; }
        }

        public MergeConflictArray ChangeDeleteConflicts
        {
            get { return mChangeDeleteConflicts; }
        }

        public MergeConflictArray MoveDeleteConflicts
        {
            get { return mMoveDeleteConflicts; }
        }

        public MergeConflictArray DeleteChangeConflicts
        {
            get { return mDeleteChangeConflicts; }
        }

        public MergeConflictArray DeleteMoveConflicts
        {
            get { return mDeleteMoveConflicts; }
        }

        public MergeConflictArray MoveSourceDeleteConflicts
        {
            get { return mMoveSourceDeleteConflicts; }
        }

        public MergeConflictArray DeleteMoveSourceConflicts
        {
            get { return mDeleteMoveSourceConflicts; }
        }

        /// <summary>
        /// Calls InitializeForAgregation on the apply, dependency, discarded-warning and conflict
        /// arrays. SourceMoves, DestinationMoves, DeleteDeleteWarnings and PathInConflicWarnings
        /// are not touched.
        /// </summary>
        public void InitializeForAgregation()
        {
            mAddsToApply.InitializeForAgregation();
            mMovesToApply.InitializeForAgregation();
            mDeletesToApply.InitializeForAgregation();
            mFSProtectionsToApply.InitializeForAgregation();
            mAddDependencies.InitializeForAgregation();
            mMoveDependencies.InitializeForAgregation();

            mDiscardedAddsWarnings.InitializeForAgregation();
            mDiscardedDeletesWarnings.InitializeForAgregation();
            mDiscardedChangedsWarnings.InitializeForAgregation();
            mDiscardedMovesWarnings.InitializeForAgregation();
            mDiscardedFSProtectionsWarnings.InitializeForAgregation();

            mFileConflicts.InitializeForAgregation();
            mReadonlyXlinkConflicts.InitializeForAgregation();
            mWritableXlinkConflicts.InitializeForAgregation();

            mFilesModifiedOnSource.InitializeForAgregation();
            mDivergentMoveConflicts.InitializeForAgregation();
            mCyleMoveConflicts.InitializeForAgregation();
            mLoadedTwiceConflicts.InitializeForAgregation();
            mEvilTwins.InitializeForAgregation();
            mAddMoveConflicts.InitializeForAgregation();
            mMoveAddConflicts.InitializeForAgregation();
            mChangeDeleteConflicts.InitializeForAgregation();
            mMoveDeleteConflicts.InitializeForAgregation();
            mDeleteChangeConflicts.InitializeForAgregation();
            mDeleteMoveConflicts.InitializeForAgregation();
            mMovedEvilTwins.InitializeForAgregation();
            mMoveSourceDeleteConflicts.InitializeForAgregation();
            mDeleteMoveSourceConflicts.InitializeForAgregation();
        }

        /// <summary>
        /// Returns the first unresolved entry in the order built by GetAllDirectoryConflicts, so
        /// non-xlink conflicts come before xlink ones. It returns null when every directory
        /// conflict is resolved or there are none.
        /// </summary>
        public DirectoryConflict GetPendingDirectoryConflict()
        {
            return FindFirstPendingDirectoryConflict(GetAllDirectoryConflicts());
        }

        /// <summary>
        /// Filters the combined list by IsResolved, so solved and unsolved together always make up
        /// the whole of GetAllDirectoryConflicts.
        /// </summary>
        public ArrayList GetSolvedDirectoryConflicts()
        {
            return FindConflictsByStatus(true, GetAllDirectoryConflicts());
        }

        public ArrayList GetUnsolvedDirectoryConflicts()
        {
            return FindConflictsByStatus(false, GetAllDirectoryConflicts());
        }

        /// <summary>
        /// Appends the read-only and then the writable xlink conflicts after the non-xlink ones.
        /// Each call builds a new list, so adding to or removing from it leaves this result
        /// unchanged.
        /// </summary>
        public ArrayList GetAllDirectoryConflicts()
        {
            ArrayList result = GetAllDirectoryConflictsWithoutXlinkConflicts();
            result.AddRange(ReadonlyXlinkConflicts);
            result.AddRange(WritableXlinkConflicts);

            return result;
        }

        /// <summary>
        /// Same order as GetAllDirectoryConflicts, with writable xlink conflicts left out and
        /// read-only ones kept at the end.
        /// </summary>
        public ArrayList GetAllDirectoryConflictsWithoutWritableXlinkConflicts()
        {
            ArrayList result = GetAllDirectoryConflictsWithoutXlinkConflicts();
            result.AddRange(ReadonlyXlinkConflicts);

            return result;
        }

        /// <summary>
        /// The fixed order here decides which conflict GetPendingDirectoryConflict returns first.
        /// Divergent moves come first and delete-change conflicts come last.
        /// </summary>
        public ArrayList GetAllDirectoryConflictsWithoutXlinkConflicts()
        {
            ArrayList result = new ArrayList();
            result.AddRange(DivergentMoveConflicts);
            result.AddRange(CyleMoveConflicts);
            result.AddRange(EvilTwins);
            result.AddRange(MoveDeleteConflicts);
            result.AddRange(DeleteMoveConflicts);
            result.AddRange(MovedEvilTwins);
            result.AddRange(AddMoveConflicts);
            result.AddRange(MoveAddConflicts);
            result.AddRange(LoadedTwiceConflicts);
            result.AddRange(MoveSourceDeleteConflicts);
            result.AddRange(DeleteMoveSourceConflicts);
            result.AddRange(ChangeDeleteConflicts);
            result.AddRange(DeleteChangeConflicts);

            return result;
        }

        /// <summary>
        /// True only when nothing is to be applied and there are no file, modified-on-source or
        /// directory conflicts. Warnings, dependencies, DeleteDeleteWarnings, PathInConflicWarnings
        /// and the source and destination moves do not count.
        /// </summary>
        public bool IsEmpty()
        {
            return mAddsToApply.Count == 0 &&
                mDeletesToApply.Count == 0 &&
                mMovesToApply.Count == 0 &&
                mFileConflicts.Count == 0 &&
                mFilesModifiedOnSource.Count == 0 &&
                mFSProtectionsToApply.Count == 0 &&
                GetAllDirectoryConflicts().Count == 0;
        }

        public void SetFileConflicts(MergeConflictArray conflicts) { mFileConflicts = conflicts; }

        /// <summary>
        /// The foreach casts every element to DirectoryConflict, so each entry of the list must be
        /// one, or the loop throws InvalidCastException.
        /// </summary>
        static DirectoryConflict FindFirstPendingDirectoryConflict(IList directoryConflicts)
        {
            foreach(DirectoryConflict dirConflict in directoryConflicts)
            {
                if (!dirConflict.IsResolved())
                    return dirConflict;
            }

            return null;
        }

        /// <summary>
        /// Keeps entries whose IsResolved equals bResolved. An empty input gives an empty list,
        /// never null.
        /// </summary>
        static ArrayList FindConflictsByStatus(bool bResolved, IList conflicts)
        {
            ArrayList result = new ArrayList();

            foreach(DirectoryConflict dirConflict in conflicts)
            {
                if (dirConflict.IsResolved() != bResolved )
                    continue;

                result.Add(dirConflict);
            }

            return result;
        }

        /// <summary>
        /// False when the only entries are in FilesModifiedOnSource, because Count leaves that
        /// array out.
        /// </summary>
        public bool HasConflicts()
        {
            return Count() > 0;
        }

        /// <summary>
        /// Each conflict counts once. For example, 1 divergent move, 2 file conflicts and 1
        /// read-only xlink conflict give 1 + 2 + 1 = 4.
        /// </summary>
        public int Count()
        {
            // The xlink arrays are added separately because the non-xlink list leaves them out.
            // This keeps each conflict counted exactly once.
            return GetAllDirectoryConflictsWithoutXlinkConflicts().Count
                + mFileConflicts.Count
                + mReadonlyXlinkConflicts.Count
                + mWritableXlinkConflicts.Count;
        }

        /// <summary>
        /// Every collection field is replaced with its own clone. The two ArrayList fields use
        /// ArrayList.Clone, which is shallow, so the clone shares their elements with this result.
        /// </summary>
        public object Clone()
        {
            // The new instance's field initializers create empty arrays, and each one is then
            // overwritten below.
            MergeTreeResult result = new MergeTreeResult();
            result.mFileConflicts = mFileConflicts.Clone();
            result.mFilesModifiedOnSource = mFilesModifiedOnSource.Clone();
            result.mDiscardedMovesWarnings = mDiscardedMovesWarnings.Clone();
            result.mDiscardedDeletesWarnings = mDiscardedDeletesWarnings.Clone();
            result.mDiscardedAddsWarnings = mDiscardedAddsWarnings.Clone();
            result.mDiscardedChangedsWarnings = mDiscardedChangedsWarnings.Clone();
            result.mDivergentMoveConflicts = mDivergentMoveConflicts.Clone();
            result.mCyleMoveConflicts = mCyleMoveConflicts.Clone();
            result.mLoadedTwiceConflicts = mLoadedTwiceConflicts.Clone();
            result.mEvilTwins = mEvilTwins.Clone();
            result.mAddsToApply = mAddsToApply.Clone();
            result.mMovesToApply = mMovesToApply.Clone();
            result.mDeletesToApply = mDeletesToApply.Clone();
            result.mAddMoveConflicts = mAddMoveConflicts.Clone();
            result.mMoveAddConflicts = mMoveAddConflicts.Clone();
            result.mChangeDeleteConflicts = mChangeDeleteConflicts.Clone();
            result.mDeleteDeleteWarnings = mDeleteDeleteWarnings.Clone() as ArrayList;
            result.mMoveDeleteConflicts = mMoveDeleteConflicts.Clone();
            result.mDeleteChangeConflicts = mDeleteChangeConflicts.Clone();
            result.mDeleteMoveConflicts = mDeleteMoveConflicts.Clone();
            result.mMoveSourceDeleteConflicts = mMoveSourceDeleteConflicts.Clone();
            result.mDeleteMoveSourceConflicts = mDeleteMoveSourceConflicts.Clone();
            result.mMovedEvilTwins = mMovedEvilTwins.Clone();
            result.mDestinationMoves = mDestinationMoves.Clone();
            result.mSourceMoves = mSourceMoves.Clone();
            result.mReadonlyXlinkConflicts = mReadonlyXlinkConflicts.Clone();
            result.mWritableXlinkConflicts = mWritableXlinkConflicts.Clone();
            result.mFSProtectionsToApply = mFSProtectionsToApply.Clone();
            result.mDiscardedFSProtectionsWarnings = mDiscardedFSProtectionsWarnings.Clone();
            result.mPathInConflicWarnings = mPathInConflicWarnings.Clone() as ArrayList;
            result.mAddDependencies = mAddDependencies.Clone();
            result.mMoveDependencies = mMoveDependencies.Clone();

            return result;
        }

        /// <summary>
        /// Each collection is created at construction, so no property ever returns null unless
        /// SetFileConflicts is given null.
        /// </summary>
        MergeConflictArray mFileConflicts = new MergeConflictArray();
        MergeConflictArray mReadonlyXlinkConflicts = new MergeConflictArray();
        MergeConflictArray mWritableXlinkConflicts = new MergeConflictArray();

        MergeConflictArray mFilesModifiedOnSource = new MergeConflictArray();

        /// <summary>
        /// Warnings for discarded changes are kept apart from the conflicts and never counted by
        /// Count or IsEmpty.
        /// </summary>
        DifferenceArray mDiscardedMovesWarnings = new DifferenceArray();
        DifferenceArray mDiscardedDeletesWarnings = new DifferenceArray();
        DifferenceArray mDiscardedAddsWarnings = new DifferenceArray();
        DifferenceArray mDiscardedChangedsWarnings = new DifferenceArray();

        MergeConflictArray mDivergentMoveConflicts = new MergeConflictArray();
        MergeConflictArray mCyleMoveConflicts = new MergeConflictArray();
        MergeConflictArray mLoadedTwiceConflicts = new MergeConflictArray();
        MergeConflictArray mEvilTwins = new MergeConflictArray();

        /// <summary>
        /// The changes to apply. Together with the file and directory conflicts they decide
        /// IsEmpty.
        /// </summary>
        DifferenceArray mAddsToApply = new DifferenceArray();
        DifferenceArray mMovesToApply = new DifferenceArray();
        DifferenceArray mDeletesToApply = new DifferenceArray();

        MergeConflictArray mAddMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMoveAddConflicts = new MergeConflictArray();
        MergeConflictArray mChangeDeleteConflicts = new MergeConflictArray();
        /// <summary>
        /// Kept as an untyped ArrayList, unlike its neighbours.
        /// </summary>
        ArrayList mDeleteDeleteWarnings = new ArrayList();
        MergeConflictArray mMoveDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteChangeConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveConflicts = new MergeConflictArray();
        MergeConflictArray mMovedEvilTwins = new MergeConflictArray();
        MergeConflictArray mMoveSourceDeleteConflicts = new MergeConflictArray();
        MergeConflictArray mDeleteMoveSourceConflicts = new MergeConflictArray();

        DifferenceArray mFSProtectionsToApply = new DifferenceArray();
        DifferenceArray mDiscardedFSProtectionsWarnings = new DifferenceArray();

        /// <summary>
        /// Untyped, like mDeleteDeleteWarnings. It is only cloned and exposed, never counted.
        /// </summary>
        ArrayList mPathInConflicWarnings = new ArrayList();
        DifferenceArray mAddDependencies = new DifferenceArray();
        DifferenceArray mMoveDependencies = new DifferenceArray();

        /// <summary>
        /// These two arrays are only exposed and cloned. They are left out of
        /// InitializeForAgregation, IsEmpty and Count.
        /// </summary>
        DifferenceArray mDestinationMoves = new DifferenceArray();
        DifferenceArray mSourceMoves = new DifferenceArray();
    }
}
