/*
 * Reorders the added, deleted and moved differences of a merge so that they can be applied one at
 * a time without colliding on the file system. The static entry point builds a checker, runs three
 * passes over private copies of the lists and then flattens them into a DependenciesOperations
 * queue. The passes share an OperationsCache that indexes adds and moves by parent item id and
 * path. Every pass that adds or replaces a move also updates that cache, so later lookups see the
 * rewritten moves. Directory deletes that must wait until moves have taken their contents out are
 * held apart as delayed operations.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common.Merge.Dependencies;

namespace Codice.CM.Common.Merge
{
  /// <summary>
  /// Instances are single use: the constructor copies the inputs and ProcessComplexDependencies
  /// must run before GetDependenciesOperations reads the rewritten lists.
  /// </summary>
  public class ComplexDependenciesChecker
  {
    /// <summary>
    /// Consulted by ContainMovesInsideDelete only after a move's source path has already passed the
    /// path test against a deleted directory, to confirm that the move really depends on that
    /// delete.
    /// </summary>
    public interface IDeletedSourceChecker
    {
      bool IsSourceUnderDeleted(DiffMoved move, Difference deleted);
    }

    /// <summary>
    /// Private, so callers go through the static ProcessComplexDependencies, which always runs the
    /// passes before reading the result.
    /// </summary>
    ComplexDependenciesChecker(
        IList added, IList deleted,
        IList moved, IDeletedSourceChecker deletedSourceChecker)
    {
      // Built from the caller's added and moved lists before they are copied, and kept in step
      // with mMoved by AddMove and UpdateMoveWithTmps as the passes rewrite moves.
      mOpsCache = new OperationsCache(added, moved);

      // Copying into new ArrayLists lets the passes insert, replace and remove entries without
      // changing the caller's lists.
      mAdded = new ArrayList(added);
      mDeleted = new ArrayList(deleted);
      mMoved = new ArrayList(moved);
      mDelayedDeleted = new List<Difference>();
      mDeletedSourceChecker = deletedSourceChecker;
    }

    public static DependenciesOperations ProcessComplexDependencies(
        IList added, IList deleted,
        IList moved, IDeletedSourceChecker deletedSourceChecker)
    {
      ComplexDependenciesChecker checker = new ComplexDependenciesChecker(
          added, deleted, moved, deletedSourceChecker);

      checker.ProcessComplexDependencies();

      return checker.GetDependenciesOperations();
    }

    /// <summary>
    /// Delayed deletes go only into DelayedOperations and are never put in the queue. The queue
    /// holds file deletes, then moves, then directory deletes, then adds. For example, deleted file
    /// f, deleted folder d, a move m and an added a are queued as f, m, d, a.
    /// </summary>
    DependenciesOperations GetDependenciesOperations()
    {
      DependenciesOperations ops = new DependenciesOperations();

      ops.DelayedOperations = mDelayedDeleted;

      // First we should delete files, 
      // and then all moves can work on empty folders.
      foreach (Difference dif in mDeleted)
      {
        if (dif.IsDirectory)
          continue;

        ops.Operations.Enqueue(dif);
      }

      // then all moves can work on empty folders.
      foreach (Difference dif in mMoved)
      {
        ops.Operations.Enqueue(dif);
      }

      // After that, we should delete directories, because we have moved files to correct place.
      foreach (Difference dif in mDeleted)
      {
        if (!dif.IsDirectory)
          continue;

        ops.Operations.Enqueue(dif);
      }

      foreach (Difference dif in mAdded)
      {
        ops.Operations.Enqueue(dif);
      }

      return ops;
    }

    /// <summary>
    /// The order matters: the last pass can append rename moves to mMoved, and those appended moves
    /// are never examined by the two earlier passes.
    /// </summary>
    void ProcessComplexDependencies()
    {
      ProcessCycleDependencies();
      ProcessMoveIntoFolderWithSameNameDependencies();
      ProcessMoveSourceDeletedDependencies();
    }

    void ProcessCycleDependencies()
    {
      ArrayList movesInsideCycle = new ArrayList();

      // Walking backwards keeps the unvisited indices valid, because ReplaceMoveWithTmpMoves
      // inserts a move at n and shifts only entries at n and above.
      for (int n = mMoved.Count - 1; n >= 0; --n)
      {
        DiffMoved move = mMoved[n] as DiffMoved;

        // movesInsideCycle is shared across iterations, so once a cycle is found its other members
        // are skipped and each cycle gets only one two-step replacement.
        if (CheckMoveCycle(move, movesInsideCycle))
        {
          ReplaceMoveWithTmpMoves(move, n);
        }
      }
    }

    /// <summary>
    /// Follows the chain of moves whose source is the previous move's destination. For example,
    /// with A-&gt;B and B-&gt;A, starting from A-&gt;B the lookup for B finds B-&gt;A, the lookup
    /// for A finds A-&gt;B again, and that closes the cycle. The chain stops with null when no move
    /// starts at a destination, and then there is no cycle.
    /// </summary>
    bool CheckMoveCycle(DiffMoved srcMove, ArrayList detectedCycleMoves)
    {
      // Check above cycle computed correlations
      if (detectedCycleMoves.Contains(srcMove))
        return false;

      ArrayList movesInOrder = new ArrayList();
      DiffMoved move = mOpsCache.GetMoveBySource(srcMove.DstParentItemId, srcMove.DstPath);

      // The first lookup returns srcMove itself only when its destination equals its own source,
      // and that case is not treated as a cycle.
      if (srcMove == move)
        return false;

      movesInOrder.Add(move);

      while (move != null && srcMove != move)
      {
        move = mOpsCache.GetMoveBySource(move.DstParentItemId, move.DstPath);
        movesInOrder.Add(move);
      }

      if (move == null)
        return false;

      // movesInOrder ends with srcMove, so the starting move is also marked and cannot trigger a
      // second replacement later.
      detectedCycleMoves.AddRange(movesInOrder);
      return true;
    }

    void ProcessMoveIntoFolderWithSameNameDependencies()
    {
      for (int n = mMoved.Count - 1; n >= 0; --n)
      {
        DiffMoved move = mMoved[n] as DiffMoved;

        if (IsMoveIntoAddedFolderWithSameName(move))
        {
          ReplaceMoveWithTmpMoves(move, n);
        }
      }
    }

    /// <summary>
    /// Matches a move whose source path is also the path of an added directory. The move is only a
    /// problem when its destination lies inside that new directory.
    /// </summary>
    bool IsMoveIntoAddedFolderWithSameName(DiffMoved move)
    {
      Difference add = mOpsCache.GetAdded(move.SrcParentItemId, move.SrcPath);
      if (add == null || !add.IsDirectory)
        return false;

      return IsMoveDstInsideAdd(move, add);
    }

    /// <summary>
    /// Walks upward from the move through the parent item ids of added items only. It returns false
    /// as soon as an ancestor is not an added item, so an added directory is found only through a
    /// chain of added parents.
    /// </summary>
    bool IsMoveDstInsideAdd(DiffMoved move, Difference add)
    {
      if (move.DstParentItemId.Equals(add.ItemId))
        return true;

      Queue<Difference> pendingParents = new Queue<Difference>();
      pendingParents.Enqueue(move);
      while (pendingParents.Count > 0)
      {
        Difference info = pendingParents.Dequeue();

        if (info.ParentItemId.Equals(add.ItemId))
          return true;

        Difference parentInfo = mOpsCache.GetAdded(info.ParentItemId);
        if (parentInfo == null)
          return false;

        pendingParents.Enqueue(parentInfo);
      }

      return false;
    }

    /// <summary>
    /// Without moves no deleted directory can hold a move source, so the loop is skipped.
    /// </summary>
    void ProcessMoveSourceDeletedDependencies()
    {
      if (mMoved.Count == 0)
        return;

      // Iterates backwards so that RemoveAt(n) does not shift entries that have not been visited
      // yet.
      for (int n = mDeleted.Count - 1; n >= 0; --n)
      {
        DiffChanged deleted = mDeleted[n] as DiffChanged;

        if (!deleted.IsDirectory)
          continue;

        if (!ContainMovesInsideDelete(deleted))
          continue;

        // The directory delete is taken out of the normal queue, because moves must first take
        // their sources out of it.
        mDeleted.RemoveAt(n);

        if (HasOverwritenWithSameName(deleted))
        {
          // We should do this to support delete and overwrite the control from move.
          // if we delete a folder, we should "rename" it because the destination may
          // have another changed controlled which is added after this delete of the source.
          ReplaceDeleteWithDelayedRenamedDelete(deleted);
          continue;
        }

        // Held as a delayed operation, outside the normal queue.
        mDelayedDeleted.Add(deleted);
      }
    }

    /// <summary>
    /// Renames the directory to a temporary path through a move added at the end of mMoved, so the
    /// rename runs with the other moves. Only the delete of the renamed path is delayed, which
    /// leaves the original path free for the move or add that targets it.
    /// </summary>
    void ReplaceDeleteWithDelayedRenamedDelete(Difference del)
    {
      string tmpPath = GetPathMarkedAsTmp(del.Path, GetTmpMark());

      DiffChanged tmpDelete = new DiffChanged(
          del.RevInfo,
          del.ItemFSProtection,
          tmpPath,
          del.ParentItemId,
          del.Status,
          del.Base,
          del.BaseItemFSProtection);

      DiffMoved move = MergePathOperations.CreateMoveOperation(
          del.Path,
          del.ParentItemId,
          tmpDelete.Path,
          tmpDelete.ParentItemId,
          del.RevInfo,
          del.ItemFSProtection);

      mMoved.Add(move);
      mDelayedDeleted.Add(tmpDelete);

      // Registering the rename move keeps later lookups by source or destination consistent with
      // mMoved.
      mOpsCache.AddMove(move);
    }

    /// <summary>
    /// A move counts as inside the delete when its source parent is the deleted item itself, or
    /// when its source path is inside the deleted path (given a slash by GetPathWithSlash first)
    /// and the IDeletedSourceChecker confirms it.
    /// </summary>
    bool ContainMovesInsideDelete(Difference del)
    {
      string path = MergePathOperations.GetPathWithSlash(del.Path);

      foreach (DiffMoved move in mMoved)
      {
        if (move.SrcParentItemId.Equals(del.ItemId))
          return true;

        if (!MergePathOperations.IsInsidePath(move.SrcPath, path))
          continue;

        if (!mDeletedSourceChecker.IsSourceUnderDeleted(move, del))
          continue;

        return true;
      }

      return false;
    }

    /// <summary>
    /// Reports whether some move's destination or some add targets the same parent item id and path
    /// as the deleted item.
    /// </summary>
    bool HasOverwritenWithSameName(Difference del)
    {
      if (mOpsCache.GetMoveByDestination(del.ParentItemId, del.Path) != null)
        return true;

      if (mOpsCache.GetAdded(del.ParentItemId, del.Path) != null)
        return true;

      return false;
    }

    /// <summary>
    /// Replaces one move X-&gt;Y with X-&gt;X.tmp-mark followed by X.tmp-mark-&gt;Y, both kept
    /// under the original source parent for the first step. The same mark is used in both moves so
    /// that the second step starts where the first one ends.
    /// </summary>
    void ReplaceMoveWithTmpMoves(DiffMoved move, int moveIndex)
    {
      string tmpMark = GetTmpMark();

      DiffMoved moveToSource = MergePathOperations.CreateMoveOperation(
          move.SrcPath,
          move.SrcParentItemId,
          GetPathMarkedAsTmp(move.SrcPath, tmpMark),
          move.SrcParentItemId,
          move.RevInfo,
          move.ItemFSProtection);

      DiffMoved tmpMoveToDestination = MergePathOperations.CreateMoveOperation(
          GetPathMarkedAsTmp(move.SrcPath, tmpMark),
          move.SrcParentItemId,
          move.DstPath,
          move.DstParentItemId,
          move.RevInfo,
          move.ItemFSProtection);

      // After the insert, the move to the temporary name sits at moveIndex and the move to the
      // real destination at moveIndex + 1.
      mMoved[moveIndex] = tmpMoveToDestination;
      mMoved.Insert(moveIndex, moveToSource);

      mOpsCache.UpdateMoveWithTmps(move, moveToSource, tmpMoveToDestination);
    }

    /// <summary>
    /// Builds ".tmp-" plus the first 8 hex digits of a new Guid in "N" format, so each call gives a
    /// fresh suffix, for example ".tmp-" followed by 8 digits such as 3f9c0a12.
    /// </summary>
    string GetTmpMark()
    {
      return ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, GUID_DIGITS_FOR_TMP_MARK);
    }

    string GetPathMarkedAsTmp(string path, string tmpMark)
    {
      return path + tmpMark;
    }

    OperationsCache mOpsCache;

    IList mAdded;
    IList mMoved;
    IList mDeleted;
    /// <summary>
    /// Directory deletes that must run after the queued operations. They are handed out as
    /// DelayedOperations.
    /// </summary>
    IList<Difference> mDelayedDeleted;
    IDeletedSourceChecker mDeletedSourceChecker;

    const int GUID_DIGITS_FOR_TMP_MARK = 8;
  }
}
