using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// A source difference and a destination difference that cannot both be applied. Once
    /// resolved, it tells the destination tree what to undo and apply, and the source tree the
    /// same for the side that was discarded, so both trees agree on the next merge.
    /// </summary>
    public abstract class Conflict
    {
        public Difference SrcDiff { get; private set; }
        public Difference DstDiff { get; private set; }

        public ResolveConflictAction ConflictResolutionOption { get; set; }

        protected Conflict(Difference srcDiff, Difference dstDiff)
        {
            SrcDiff = srcDiff;
            DstDiff = dstDiff;
        }

        public bool IsResolved()
        {
            return mbResolved;
        }

        public bool IsAutomatic()
        {
            return mbAutomatic;
        }

        /// <summary>
        /// An automatic conflict is resolved by keeping the destination as it is.
        /// </summary>
        public void SetAutomatic()
        {
            mbAutomatic = true;
            mbResolved = true;
        }

        public bool HasDestinationResolution()
        {
            return mbResolved && !mbAutomatic &&
                ConflictResolutionOption == ResolveConflictAction.KeepDestination;
        }

        public bool HasOperationToApply()
        {
            return mOperationToApply != null;
        }

        public bool HasOperationToUndo()
        {
            return mOperationToUndo != null;
        }

        public Difference GetOperationToApply()
        {
            return mOperationToApply;
        }

        public Difference GetOperationToUndo()
        {
            return mOperationToUndo;
        }

        public Difference GetDiscardedOperationToApply()
        {
            return mDiscardedOperationToApply;
        }

        public Difference GetDiscardedOperationToUndo()
        {
            return mDiscardedOperationToUndo;
        }

        /// <summary>
        /// The destination tree takes the source change; the source tree is left as it is.
        /// </summary>
        public virtual void KeepSource()
        {
            Resolve(DstDiff, SrcDiff, null, null);
        }

        /// <summary>
        /// The destination tree stays; the source tree takes the destination change instead of
        /// its own.
        /// </summary>
        public virtual void KeepDestination()
        {
            Resolve(null, null, SrcDiff, DstDiff);
        }

        /// <summary>
        /// Two conflicts are equal when they are of the same kind over the same declarations, so
        /// a conflict found again on a later merge matches the one already resolved.
        /// </summary>
        public override bool Equals(object obj)
        {
            Conflict conflict = obj as Conflict;

            if (conflict == null || conflict.GetType() != GetType())
                return false;

            return AreEqual(SrcDiff, conflict.SrcDiff) && AreEqual(DstDiff, conflict.DstDiff);
        }

        public override int GetHashCode()
        {
            return SrcDiff == null ? 0 : SrcDiff.Declaration.Id.GetHashCode();
        }

        protected void Resolve(
            Difference operationToUndo,
            Difference operationToApply,
            Difference discardedOperationToUndo,
            Difference discardedOperationToApply)
        {
            mOperationToUndo = operationToUndo;
            mOperationToApply = operationToApply;
            mDiscardedOperationToUndo = discardedOperationToUndo;
            mDiscardedOperationToApply = discardedOperationToApply;
            mbResolved = true;
        }

        /// <summary>
        /// The same difference with its declaration renamed; a move gets the rename added to its
        /// kind.
        /// </summary>
        protected static Difference CreateRenamedDifference(Difference diff, string newName)
        {
            Declaration renamed = DeclarationCloner.Clone(diff.Declaration);
            DeclarationRenamer.Rename(renamed, newName);

            DiffMoved moved = diff as DiffMoved;
            if (moved != null)
            {
                return DiffResult.CreateDiffMoved(
                    moved.MovedType | MovedType.Renamed,
                    renamed, moved.ParentId, moved.Position,
                    moved.BaseDeclaration, moved.BaseParentId, moved.BasePosition);
            }

            DiffChanged changed = diff as DiffChanged;
            if (changed != null)
            {
                return DiffResult.CreateDiffChanged(
                    renamed, changed.ParentId, changed.Position, changed.BaseDeclaration);
            }

            return new Difference(renamed, diff.ParentId, diff.Position, diff.Type);
        }

        static bool AreEqual(Difference diff1, Difference diff2)
        {
            if (diff1 == null || diff2 == null)
                return diff1 == diff2;

            return diff1.Type == diff2.Type &&
                diff1.Declaration.Id == diff2.Declaration.Id;
        }

        Difference mOperationToUndo;
        Difference mOperationToApply;
        Difference mDiscardedOperationToUndo;
        Difference mDiscardedOperationToApply;
        bool mbResolved;
        bool mbAutomatic;
    }
}
