/*
 * Compares one side's changes against the other side's deletes and records what they produce in
 * the shared merge result: conflicts, delete/delete warnings and discarded deletes.
 * FindChangesOnDelete first loads per-call state from the delete side's diffs: deleted
 * declarations by id, delete-side moves by id, and a parent cache over the change tree. It then
 * runs the moved, modified, deleted and added passes in that order. Move-source/delete conflicts
 * from the first pass are kept by moved declaration id so later passes skip deletes rooted there.
 * Conflicts and warnings keep the source difference first, whichever side supplied the changes.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Finds changes on one side that land on declarations the other side deleted: they become
    /// change/delete or move-source/delete conflicts, delete/delete warnings, or discarded
    /// deletes when both sides deleted the same declaration.
    /// </summary>
    internal class ChangeDeleteConflictsSearcher
    {
        /// <summary>
        /// The merge result is the only state kept across calls; the other fields are rebuilt by
        /// each call that finds deletes.
        /// </summary>
        internal ChangeDeleteConflictsSearcher(SemanticMergeResult mergeResult)
        {
            mMergeResult = mergeResult;
        }

        /// <summary>
        /// bSrcDstWay is true when changes are the source's and deletes the destination's; the
        /// conflicts keep the source difference first either way.
        /// </summary>
        internal void FindChangesOnDelete(
            DiffResult changeDiffs,
            DiffResult deleteDiffs,
            TreeNode changeTree,
            TreeNode deleteTree,
            bool bSrcDstWay)
        {
            // With no deletes on this side nothing can land on one, so the call returns before
            // touching the per-call fields.
            if (deleteDiffs.Deleted.Count == 0)
                return;

            mDeleteDiffs = deleteDiffs;
            mbSrcDstWay = bSrcDstWay;
            // Parents are looked up in the change tree, so the walk follows where a changed
            // declaration sits after the change.
            mChangeParentCache = new ParentNodeCache(changeTree);

            // Only the listed deletes are indexed; GetDeleteDiff looks a delete root up here, and
            // a root with no entry gives null and no conflict.
            mDeleted = new Dictionary<long, Difference>();
            foreach (Difference deleted in deleteDiffs.Deleted)
                mDeleted[deleted.Declaration.Id] = deleted;

            // Declarations the delete side moved: a child moved out of a container before it was
            // deleted is not under that delete.
            mDeleteSideMoved = new Dictionary<long, DiffMoved>();
            foreach (DiffMoved moved in deleteDiffs.Moved)
                mDeleteSideMoved[moved.Declaration.Id] = moved;

            mSourceMoveConflicts = new Dictionary<long, MoveSourceDeleteConflict>();

            // Moves go first: the later passes skip what a move-source conflict already covers.
            FindConflictsForMoved(changeDiffs.Moved);
            // Change-side deletes go through the same pass as modifications and end as
            // delete/delete cases in CreateConflictOnDelete.
            FindConflictsForModified(changeDiffs.Modified);
            FindConflictsForModified(changeDiffs.Deleted);
            FindConflictsForAdded(changeDiffs.Added);
        }

        void FindConflictsForModified(List<Difference> modified)
        {
            foreach (Difference diff in modified)
            {
                if (!mDeleteDiffs.IsDeleted(diff.Declaration.Id))
                    continue;

                // The conflict is reported against the delete of the root found here, not against
                // the nested declaration.
                long deleteRoot = mDeleteDiffs.GetRootOfDeleted(diff.Declaration.Id);

                // A root whose id was recorded by the move pass already has a move-source/delete
                // conflict, so no second conflict is made.
                if (IsUnderSourceMove(deleteRoot))
                    continue;

                CreateConflictOnDelete(diff, GetDeleteDiff(deleteRoot));
            }
        }

        void FindConflictsForAdded(List<Difference> added)
        {
            foreach (Difference diff in added)
            {
                long deleteRoot;
                // An added declaration has no place in the delete side's tree, so the check starts
                // from its new parent.
                if (!IsUnderDelete(diff.ParentId, out deleteRoot))
                    continue;

                if (IsUnderSourceMove(deleteRoot))
                    continue;

                CreateConflictOnDelete(diff, GetDeleteDiff(deleteRoot));
            }
        }

        void FindConflictsForMoved(List<Difference> moves)
        {
            foreach (DiffMoved move in moves)
            {
                Difference directDelete;
                // The moved declaration itself was deleted on the other side, so the move
                // conflicts directly with that delete.
                if (mDeleted.TryGetValue(move.Declaration.Id, out directDelete))
                {
                    CreateConflictOnDelete(move, directDelete);
                    continue;
                }

                long deleteRoot;

                // Moved inside the deleted part: a change on something deleted.
                if (mDeleteDiffs.IsDeleted(move.Declaration.Id) &&
                    IsUnderDelete(move.ParentId, out deleteRoot))
                {
                    if (!IsUnderSourceMove(deleteRoot))
                        CreateConflictOnDelete(move, GetDeleteDiff(deleteRoot));

                    continue;
                }

                // Moved out of a container that the other side deleted.
                if (!IsUnderDelete(move.BaseParentId, out deleteRoot))
                    continue;

                // If the delete side moved the same declaration too, it did not go away with its
                // old container, so there is no conflict.
                if (mDeleteSideMoved.ContainsKey(move.Declaration.Id))
                    continue;

                CreateMoveSourceOnDeleteConflict(move, GetDeleteDiff(deleteRoot));
            }
        }

        /// <summary>
        /// Walks up from the declaration to the first ancestor deleted on the other side. The
        /// child passed on the way may have been moved out of it there, and then it is not under
        /// the delete.
        /// </summary>
        bool IsUnderDelete(long declarationId, out long deleteRoot)
        {
            long previousId = -1;
            long currentId = declarationId;

            // The walk ends when the parent cache gives -1.
            while (currentId != -1)
            {
                if (mDeleteDiffs.IsDeleted(currentId))
                {
                    deleteRoot = mDeleteDiffs.GetRootOfDeleted(currentId);

                    // Example: A is added under B inside C, and C is deleted on the other side. If
                    // B is reported deleted it is the first id checked, so the result is true. If
                    // B is not deleted there because that side moved it, the walk stops at C with
                    // previousId B, found in mDeleteSideMoved, so the result is false.
                    if (previousId == -1)
                        return true;

                    return !mDeleteSideMoved.ContainsKey(previousId);
                }

                previousId = currentId;
                currentId = mChangeParentCache.GetParentId(currentId);
            }

            // deleteRoot is also set when the moved-child case returns false; only a walk that
            // finds no delete sets it to -1.
            deleteRoot = -1;
            return false;
        }

        Difference GetDeleteDiff(long deleteRoot)
        {
            Difference result;
            mDeleted.TryGetValue(deleteRoot, out result);
            return result;
        }

        bool IsUnderSourceMove(long declarationId)
        {
            return mSourceMoveConflicts.ContainsKey(declarationId);
        }

        void CreateConflictOnDelete(Difference changed, Difference removed)
        {
            // A delete root with no entry in mDeleted yields no conflict.
            if (removed == null)
                return;

            if (changed.Type == DifferenceType.Deleted)
            {
                CreateDeleteOnDelete(changed, removed);
                return;
            }

            // Source changes against destination deletes: the change goes first, and its type
            // picks the source-side list.
            if (mbSrcDstWay)
            {
                mMergeResult.AddConflict(
                    new ChangeDeleteConflict(changed, removed),
                    GetSrcChangeList(changed.Type));
                return;
            }

            // Destination changes: the delete is the source difference here, so it goes first.
            mMergeResult.AddConflict(
                new ChangeDeleteConflict(removed, changed),
                GetDstChangeList(changed.Type));
        }

        void CreateDeleteOnDelete(Difference deleted, Difference removed)
        {
            // Both sides deleted the same declaration: the source delete has nothing left to do.
            if (deleted.Declaration.Id == removed.Declaration.Id)
            {
                // In the other direction the change is the destination's own delete, so nothing is
                // discarded.
                if (mbSrcDstWay)
                    mMergeResult.AddDiscardedDifference(deleted, mMergeResult.DiscardedDeleted);

                return;
            }

            DeleteDeleteWarning warning = mbSrcDstWay ?
                new DeleteDeleteWarning(deleted, removed) :
                new DeleteDeleteWarning(removed, deleted);

            // A pair already listed, compared with == on both differences, is not added again.
            foreach (DeleteDeleteWarning existing in mMergeResult.DeletedDeletedWarning)
            {
                if (existing.SrcDelete == warning.SrcDelete &&
                    existing.DstDelete == warning.DstDelete)
                    return;
            }

            mMergeResult.DeletedDeletedWarning.Add(warning);
        }

        void CreateMoveSourceOnDeleteConflict(DiffMoved moved, Difference removed)
        {
            if (removed == null)
                return;

            MoveSourceDeleteConflict conflict;

            if (mbSrcDstWay)
            {
                conflict = new MoveSourceDeleteConflict(moved, removed);
                mMergeResult.AddConflict(conflict, mMergeResult.MovedSourceDeleted);
            }
            else
            {
                conflict = new MoveSourceDeleteConflict(removed, moved);
                mMergeResult.AddConflict(conflict, mMergeResult.DeletedMovedSource);
            }

            // Recorded so the later passes skip changes whose delete root is this declaration.
            mSourceMoveConflicts[moved.Declaration.Id] = conflict;
        }

        List<Conflict> GetSrcChangeList(DifferenceType type)
        {
            // Any type other than added or moved, modified included, goes to the modified list;
            // the destination method below follows the same rule.
            if (type == DifferenceType.Added)
                return mMergeResult.AddedDeleted;

            if (type == DifferenceType.Moved)
                return mMergeResult.MovedDeleted;

            return mMergeResult.ModifiedDeleted;
        }

        List<Conflict> GetDstChangeList(DifferenceType type)
        {
            if (type == DifferenceType.Added)
                return mMergeResult.DeletedAdded;

            if (type == DifferenceType.Moved)
                return mMergeResult.DeletedMoved;

            return mMergeResult.DeletedModified;
        }

        readonly SemanticMergeResult mMergeResult;

        /// <summary>
        /// Per-call state set by FindChangesOnDelete and read by the passes it runs.
        /// </summary>
        DiffResult mDeleteDiffs;
        bool mbSrcDstWay;
        ParentNodeCache mChangeParentCache;
        Dictionary<long, Difference> mDeleted;
        Dictionary<long, DiffMoved> mDeleteSideMoved;
        Dictionary<long, MoveSourceDeleteConflict> mSourceMoveConflicts;
    }
}
