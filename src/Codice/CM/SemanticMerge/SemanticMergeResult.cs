/*
 * Holds the outcome of a semantic merge in separate lists. These hold conflicts grouped by kind,
 * delete/delete warnings, and differences to apply, applied, discarded, or recorded as add or move
 * dependencies. Every list is created empty with the object and exposed directly, so callers such
 * as MergeResolver add to or replace entries in place. The combined views of all conflicts and all
 * operations to apply, applied or discarded are new lists built on each read. The solved and
 * unsolved queries filter the combined conflicts by IsResolved.
 */
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    public class SemanticMergeResult
    {
        /// <summary>
        /// Each property returns the stored list itself, not a copy, so changes made through it are
        /// kept.
        /// </summary>
        public List<Conflict> EvilTwins { get { return mEvilTwins; } }
        public List<Conflict> AddedMoved { get { return mAddedMoved; } }
        public List<Conflict> AddedDeleted { get { return mAddedDeleted; } }
        public List<Conflict> ModifiedModified { get { return mModifiedModified; } }
        public List<Conflict> ModifiedDeleted { get { return mModifiedDeleted; } }
        public List<Conflict> MovedAdded { get { return mMovedAdded; } }
        public List<Conflict> MovedDeleted { get { return mMovedDeleted; } }
        public List<Conflict> DivergentMoved { get { return mDivergentMoved; } }
        public List<Conflict> CycleMoved { get { return mCycleMoved; } }
        public List<Conflict> MovedEvilTwins { get { return mMovedEvilTwins; } }
        public List<Conflict> DeletedAdded { get { return mDeletedAdded; } }
        public List<Conflict> DeletedModified { get { return mDeletedModified; } }
        public List<Conflict> DeletedMoved { get { return mDeletedMoved; } }
        public List<Conflict> DeletedMovedSource { get { return mDeletedMovedSource; } }
        public List<Conflict> MovedSourceDeleted { get { return mMovedSourceDeleted; } }
        /// <summary>
        /// Delete/delete warnings are a separate type and are not part of Conflicts.
        /// </summary>
        public List<DeleteDeleteWarning> DeletedDeletedWarning { get { return mDeletedDeletedWarning; } }

        public List<Difference> AddsToApply { get { return mAddsToApply; } }
        public List<Difference> DeletesToApply { get { return mDeletesToApply; } }
        public List<Difference> MovesToApply { get { return mMovesToApply; } }
        public List<Difference> ModifiesToApply { get { return mModifiesToApply; } }

        public List<Difference> DiscardedAdded { get { return mDiscardedAdded; } }
        public List<Difference> DiscardedModified { get { return mDiscardedModified; } }
        public List<Difference> DiscardedMoved { get { return mDiscardedMoved; } }
        public List<Difference> DiscardedDeleted { get { return mDiscardedDeleted; } }

        public List<Difference> AddDependencies { get { return mAddDependencies; } }
        public List<Difference> MoveDependencies { get { return mMoveDependencies; } }

        public List<Difference> AddsApplied { get { return mAddsApplied; } }
        public List<Difference> DeletesApplied { get { return mDeletesApplied; } }
        public List<Difference> MovesApplied { get { return mMovesApplied; } }
        public List<Difference> ModifiesApplied { get { return mModifiesApplied; } }

        /// <summary>
        /// Built anew on every read from the fifteen conflict lists in a fixed order. Editing the
        /// returned list leaves this object unchanged, though the conflict objects are shared.
        /// </summary>
        public List<Conflict> Conflicts
        {
            get
            {
                List<Conflict> result = new List<Conflict>();
                AddConflicts(mEvilTwins, result);
                AddConflicts(mAddedMoved, result);
                AddConflicts(mAddedDeleted, result);
                AddConflicts(mModifiedDeleted, result);
                AddConflicts(mModifiedModified, result);
                AddConflicts(mMovedAdded, result);
                AddConflicts(mMovedDeleted, result);
                AddConflicts(mDivergentMoved, result);
                AddConflicts(mCycleMoved, result);
                AddConflicts(mMovedEvilTwins, result);
                AddConflicts(mDeletedAdded, result);
                AddConflicts(mDeletedMoved, result);
                AddConflicts(mDeletedModified, result);
                AddConflicts(mDeletedMovedSource, result);
                AddConflicts(mMovedSourceDeleted, result);
                return result;
            }
        }

        /// <summary>
        /// Builds the whole combined list just to count it.
        /// </summary>
        public bool HasConflicts()
        {
            return Conflicts.Count > 0;
        }

        /// <summary>
        /// The order is adds, moves, deletes, then modifies, which differs from the declaration
        /// order of the fields.
        /// </summary>
        public List<Difference> OperationsToApply
        {
            get
            {
                List<Difference> result = new List<Difference>();
                result.AddRange(mAddsToApply);
                result.AddRange(mMovesToApply);
                result.AddRange(mDeletesToApply);
                result.AddRange(mModifiesToApply);
                return result;
            }
        }

        /// <summary>
        /// Uses the same order as OperationsToApply, over the applied lists.
        /// </summary>
        public List<Difference> OperationsApplied
        {
            get
            {
                List<Difference> result = new List<Difference>();
                result.AddRange(mAddsApplied);
                result.AddRange(mMovesApplied);
                result.AddRange(mDeletesApplied);
                result.AddRange(mModifiesApplied);
                return result;
            }
        }

        /// <summary>
        /// The order is added, moved, deleted, then modified.
        /// </summary>
        public List<Difference> OperationsDiscarded
        {
            get
            {
                List<Difference> result = new List<Difference>();
                result.AddRange(mDiscardedAdded);
                result.AddRange(mDiscardedMoved);
                result.AddRange(mDiscardedDeleted);
                result.AddRange(mDiscardedModified);
                return result;
            }
        }

        /// <summary>
        /// Works on the fresh list from GetSolvedConflicts, so removals do not touch the stored
        /// lists. The loop runs backward so that RemoveAt does not shift entries not yet visited.
        /// It drops conflicts that are automatic or resolved with AutoMerge.
        /// </summary>
        public IList<Conflict> GetSolvedNotAutomaticConflicts()
        {
            IList<Conflict> resultConflics = GetSolvedConflicts();

            for (int index = resultConflics.Count - 1; index >= 0; index--)
            {
                Conflict conflict = resultConflics[index];
                if (conflict.IsAutomatic() ||
                    conflict.ConflictResolutionOption == ResolveConflictAction.AutoMerge)
                    resultConflics.RemoveAt(index);
            }

            return resultConflics;
        }

        public IList<Conflict> GetSolvedConflicts()
        {
            return FindConflictsByStatus(true, Conflicts);
        }

        public IList<Conflict> GetUnsolvedConflicts()
        {
            return FindConflictsByStatus(false, Conflicts);
        }

        /// <summary>
        /// Every entry of mModifiedModified must be a ModifiedModifiedConflict, because the foreach
        /// casts each one.
        /// </summary>
        public IList<ModifiedModifiedConflict> GetUnsolvedModifiedModifiedConflicts()
        {
            IList<ModifiedModifiedConflict> result = new List<ModifiedModifiedConflict>();

            foreach (ModifiedModifiedConflict conflict in mModifiedModified)
            {
                if (conflict.IsResolved())
                    continue;

                result.Add(conflict);
            }

            return result;
        }

        public bool HasUnsolvedConflicts()
        {
            return GetUnsolvedConflicts().Count > 0;
        }

        /// <summary>
        /// Null or empty source lists are skipped. result must not be null.
        /// </summary>
        internal void AddConflicts(List<Conflict> list, List<Conflict> result)
        {
            if (list == null || list.Count == 0)
                return;

            result.AddRange(list);
        }

        /// <summary>
        /// Appends with no duplicate check, unlike AddDiscardedDifference.
        /// </summary>
        internal void AddConflict(Conflict conflict, List<Conflict> result)
        {
            result.Add(conflict);
        }

        internal void AddDifferences(IList<Difference> list, List<Difference> result)
        {
            if (list == null || list.Count == 0)
                return;

            result.AddRange(list);
        }

        /// <summary>
        /// Contains compares with Equals, so a difference equal to one already present is not added
        /// twice.
        /// </summary>
        internal void AddDiscardedDifference(Difference difference, List<Difference> result)
        {
            if (result.Contains(difference))
                return;

            result.Add(difference);
        }

        /// <summary>
        /// Keeps the conflicts whose IsResolved matches bResolved, in input order, in a new list.
        /// </summary>
        IList<Conflict> FindConflictsByStatus(bool bResolved, IList<Conflict> conflicts)
        {
            IList<Conflict> result = new List<Conflict>();
            foreach (Conflict conflict in conflicts)
            {
                if (conflict.IsResolved() != bResolved)
                    continue;

                result.Add(conflict);
            }
            return result;
        }

        /// <summary>
        /// Every list starts empty, and no member of this class reassigns any of them.
        /// </summary>
        List<Conflict> mEvilTwins = new List<Conflict>();
        List<Conflict> mAddedMoved = new List<Conflict>();
        List<Conflict> mAddedDeleted = new List<Conflict>();
        List<Conflict> mModifiedModified = new List<Conflict>();
        List<Conflict> mModifiedDeleted = new List<Conflict>();
        List<Conflict> mMovedAdded = new List<Conflict>();
        List<Conflict> mMovedDeleted = new List<Conflict>();
        List<Conflict> mDivergentMoved = new List<Conflict>();
        List<Conflict> mCycleMoved = new List<Conflict>();
        List<Conflict> mMovedEvilTwins = new List<Conflict>();
        List<Conflict> mDeletedAdded = new List<Conflict>();
        List<Conflict> mDeletedModified = new List<Conflict>();
        List<Conflict> mDeletedMoved = new List<Conflict>();
        List<Conflict> mDeletedMovedSource = new List<Conflict>();
        List<Conflict> mMovedSourceDeleted = new List<Conflict>();
        List<DeleteDeleteWarning> mDeletedDeletedWarning = new List<DeleteDeleteWarning>();
        List<Difference> mAddsToApply = new List<Difference>();
        List<Difference> mDeletesToApply = new List<Difference>();
        List<Difference> mMovesToApply = new List<Difference>();
        List<Difference> mModifiesToApply = new List<Difference>();
        List<Difference> mDiscardedAdded = new List<Difference>();
        List<Difference> mDiscardedModified = new List<Difference>();
        List<Difference> mDiscardedMoved = new List<Difference>();
        List<Difference> mDiscardedDeleted = new List<Difference>();
        List<Difference> mAddDependencies = new List<Difference>();
        List<Difference> mMoveDependencies = new List<Difference>();
        List<Difference> mAddsApplied = new List<Difference>();
        List<Difference> mDeletesApplied = new List<Difference>();
        List<Difference> mMovesApplied = new List<Difference>();
        List<Difference> mModifiesApplied = new List<Difference>();
    }
}
