/*
 * Adjusts the operation lists of the move/delete conflict according to which side holds the move.
 */
using System.Collections;

namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class MoveSourceDeleteConflict : MoveDeleteConflict
    {
        public MoveSourceDeleteConflict(Difference src, Difference dst)
            : base(src, dst)
        {
        }

        public override IList GetOperationsToApply()
        {
            ArrayList ops = new ArrayList();
            if (mOpToApply == null)
            {
                return ops;
            }

            // When the source is not the move and the source is kept, a delete at the destination
            // move's DstPath is put ahead of the source operation, so that location is cleared
            // first.
            if (!IsMoveDelete)
            {
                ops.Add(BuildDeleteForMoveDst((DiffMoved)mDstDiff));
            }

            ops.Add(mOpToApply);

            return ops;
        }

        public override IList GetOperationsToUndo()
        {
            ArrayList ops = new ArrayList();
            if (mOpToUndo == null)
            {
                return ops;
            }

            // Undo operations are returned only when the source is the move; otherwise the list
            // stays empty even though KeepSource set an undo operation.
            if (!IsMoveDelete)
            {
                return ops;
            }

            ops.Add(mOpToUndo);

            return ops;
        }

        public override string GetUnlocalizedName()
        {
            return "MoveSourceDelete";
        }

        Difference BuildDeleteForMoveDst(DiffMoved mv)
        {
            return new DiffChanged(
                mv.RevInfo,
                mv.ItemFSProtection,
                mv.DstPath,
                mv.DstParentItemId,
                Difference.DiffNodeStatus.Deleted);
        }
    }
}
