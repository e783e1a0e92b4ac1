/*
 * Orders a merge's adds, deletes and moves by actually applying them through abstract hooks that a
 * subclass implements, so the result lists operations in the order they succeeded.
 * GetSortedOperations passes the three arrays, together with this object, to
 * ComplexDependenciesChecker, which returns a queue of operations plus a set of delayed ones.
 * InitializeApplication runs first, then the queue is applied, the delayed operations are queued
 * and applied, and FinalizeApplication runs in a finally block. Operations that fail are retried
 * round-robin until a full pass makes no progress, and whatever is still left is reported in a
 * CmException together with each operation's error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Codice.LogWrapper;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge.Dependencies;
namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Checks dependencies between merge operations
    /// </summary>
    public abstract class DependenciesChecker : ComplexDependenciesChecker.IDeletedSourceChecker
    {
        /// <summary>
        /// ComplexDependenciesChecker calls this back while it builds the dependency queues,
        /// because GetSortedOperations passes this object to it as the deleted-source checker.
        /// </summary>
        public abstract bool IsSourceUnderDeleted(DiffMoved move, Difference deleted);

        protected abstract string GetLogPath(string path);
        protected abstract void InitializeApplication();
        protected abstract void FinalizeApplication();
        /// <summary>
        /// Returning false with an error means the operation cannot be applied yet, and the retry
        /// loop re-queues it. An exception thrown from these hooks is caught by the private Apply*
        /// wrappers and turned into the same false result.
        /// </summary>
        protected abstract bool TryApplyDelete(Difference op, out string error);
        protected abstract bool TryApplyAdd(Difference op, out string error);
        protected abstract bool TryApplyMove(DiffMoved op, out string error);

        public DifferenceArray GetSortedOperations( MergeTreeResult merges )
        {
            return GetSortedOperations(merges.AddsToApply, merges.DeletesToApply, merges.MovesToApply);
        }

        public DifferenceArray GetSortedOperations(DifferenceArray adds, DifferenceArray deletes, DifferenceArray moves)
        {
            DependenciesOperations dependenciesOperations = ComplexDependenciesChecker.ProcessComplexDependencies(
                adds, deletes, moves, this);

            return GetSortedOperations(dependenciesOperations);
        }

        /// <summary>
        /// Changed has no case here, so a Changed operation always fails with "Not supported
        /// operation Changed" and ends up in the final error.
        /// </summary>
        protected bool ApplyOperation(Difference op, out string error)
        {
            switch (op.Status)
            {
                case Difference.DiffNodeStatus.Deleted:
                    return ApplyDelete(op, out error);
                case Difference.DiffNodeStatus.Moved:
                    return ApplyMove(op as DiffMoved, out error);
                case Difference.DiffNodeStatus.Added:
                    return ApplyAdd(op, out error);
                default:
                    error = "Not supported operation " + op.Status.ToString();
                    return false;
            }
        }

        /// <summary>
        /// The queue is left holding only the operations that could not be applied, and it is
        /// passed as-is to the error builder, which reports each of them.
        /// </summary>
        protected virtual void ApplyAndSortOperations(
            Queue<Difference> operations, DifferenceArray result)
        {
            TryToApplyAndSortOperations(operations, result);

            if (operations.Count == 0)
                return;

            throw BuildOperationsCannotBeAppliedError(operations);
        }

        protected void LogApplyOperationError(
            string msgFormat, string path, string error)
        {
            // Checking the level first avoids calling GetLogPath when debug output is off.
            if (!mLog.IsDebugEnabled())
                return;

            mLog.DebugFormat(msgFormat, GetLogPath(path), error);
        }

        protected void LogApplyMoveOperationError(
            string msgFormat, string srcPath, string dstPath, string error)
        {
            if (!mLog.IsDebugEnabled())
                return;

            mLog.DebugFormat(msgFormat, GetLogPath(srcPath), GetLogPath(dstPath), error);
        }

        /// <summary>
        /// Returns an xlink only for a DiffXlinkChanged whose RevInfo is null. The DiffXlinkChanged
        /// constructors pass a null RevInfo to the base, so this holds unless SetRevisionInfo has
        /// been called.
        /// </summary>
        protected Xlink GetDifferenceXlink(Difference add)
        {
            if (add.RevInfo != null)
                return null;

            DiffXlinkChanged diffXlink = add as DiffXlinkChanged;

            if (diffXlink == null)
                return null;

            return diffXlink.Xlink;
        }

        /// <summary>
        /// attempts counts consecutive failures since the last success, and the loop stops once
        /// every remaining operation has failed once in a row. Example: with queue [A,B], A fails
        /// (attempts 1, queue [B,A]), B succeeds (attempts 0, result [B]), then A succeeds, giving
        /// result [B,A]. If both keep failing, attempts reaches 2 and the loop stops with the queue
        /// in its original order.
        /// </summary>
        protected void TryToApplyAndSortOperations(
            Queue<Difference> operations, DifferenceArray result)
        {
            int attempts = 0;

            while ((operations.Count > 0) && (attempts < operations.Count))
            {
                string error;
                Difference op = operations.Dequeue();

                if (ApplyOperation(op, out error))
                {
                    attempts = 0;
                    result.Add(op);
                    continue;
                }

                attempts++;
                operations.Enqueue(op);
            }
        }

        /// <summary>
        /// Errors from earlier attempts are not kept, so each leftover operation is applied once
        /// more to get its message. Each entry reads like M "src" "dst" - Error: "msg" on its own
        /// line.
        /// </summary>
        protected CmException BuildOperationsCannotBeAppliedError(
            Queue<Difference> notAppliedOperations)
        {
            string error;
            StringBuilder sb = new StringBuilder();

            foreach (Difference op in notAppliedOperations)
            {
                sb.AppendLine();

                AppendOperationDescription(op, sb);

                sb.Append(" - Error: ");
                ApplyOperation(op, out error);

                sb.Append('\"').Append(error).Append('\"');
            }

            return new CmException("MERGE_OPS_CANNOT_BE_APPLIED", sb.ToString());
        }

        void AppendOperationDescription(
            Difference op, StringBuilder sb)
        {
            sb.Append(GetDifferenceChar(op.Status));
            sb.Append(' ');

            if (op.Status == Difference.DiffNodeStatus.Moved)
                sb.Append('\"').Append(GetLogPath(((DiffMoved)op).SrcPath)).Append('\"').Append(' ');

            sb.Append('\"').Append(GetLogPath(op.Path)).Append('\"');
        }

        /// <summary>
        /// Gives the one-letter status code used in the error text; Changed maps to C here even
        /// though ApplyOperation rejects it.
        /// </summary>
        static char GetDifferenceChar(Difference.DiffNodeStatus status)
        {
            switch (status)
            {
                case Difference.DiffNodeStatus.Changed: return 'C';
                case Difference.DiffNodeStatus.Added: return 'A';
                case Difference.DiffNodeStatus.Deleted: return 'D';
                case Difference.DiffNodeStatus.Moved: return 'M';
                default: return '?';
            }
        }

        /// <summary>
        /// With nothing to apply it returns at once and never calls InitializeApplication or
        /// FinalizeApplication. Delayed operations are queued only after the main queue is fully
        /// applied; if any main operation fails, ApplyAndSortOperations throws first and the
        /// delayed ones are never tried.
        /// </summary>
        DifferenceArray GetSortedOperations(DependenciesOperations ops)
        {
            DifferenceArray result = new DifferenceArray();

            if ((ops.Operations.Count == 0) &&
                (ops.DelayedOperations.Count == 0))
            {
                return result;
            }

            InitializeApplication();

            try
            {
                ApplyAndSortOperations(ops.Operations, result);

                foreach (Difference op in ops.DelayedOperations)
                {
                    ops.Operations.Enqueue(op);
                }

                ApplyAndSortOperations(ops.Operations, result);

            }
            finally
            {
                FinalizeApplication();
            }

            return result;
        }

        /// <summary>
        /// Each wrapper logs an exception at debug level and converts it to false plus the
        /// exception message, so the retry loop treats a throw like an ordinary failure.
        /// </summary>
        bool ApplyDelete(Difference op, out string error)
        {
            try
            {
                return TryApplyDelete(op, out error);
            }
            catch (Exception ex)
            {
                LogApplyOperationError(
                    "The delete operation for the item {0} cannot be applied. Error: {1}",
                    op.Path,
                    ex.Message);

                error = ex.Message;
                return false;
            }
        }

        bool ApplyAdd(Difference op, out string error)
        {
            try
            {
                return TryApplyAdd(op, out error);
            }
            catch (Exception ex)
            {
                LogApplyOperationError(
                    "The add operation for the item {0} cannot be applied. Error: {1}",
                    op.Path,
                    ex.Message);

                error = ex.Message;
                return false;
            }
        }

        bool ApplyMove(DiffMoved op, out string error)
        {
            try
            {
                return TryApplyMove(op, out error);
            }
            catch (Exception ex)
            {
                LogApplyMoveOperationError(
                    "The move operation  {0} -> {1} cannot be applied. Error: {2}",
                    op.SrcPath,
                    op.DstPath,
                    ex.Message);

                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This single static logger, named "Merge", is shared by every instance and subclass.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
