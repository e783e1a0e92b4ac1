/*
 * Holds a difference, the new name chosen for its path, and whether that difference is applied or
 * undone, plus a plain holder for a calculated merge result.
 */
namespace Codice.CM.Common.Merge
{
    [System.Serializable]
    public class PathInConflictWarning
    {
        public PathInConflictWarning(Difference diff, string newName)
            : this(diff, newName, false)
        {
        }

        public PathInConflictWarning(Difference diff, string newName,
            bool bIsOperationToApply)
        {
            mDiff = diff;
            mNewName = newName;
            mbIsApplyOperation = bIsOperationToApply;
        }

        public string NewName
        {
            get { return mNewName; }
        }

        public Difference Diff
        {
            get { return mDiff; }
        }

        public bool IsApplyOperation
        {
            get { return mbIsApplyOperation; }
        }

        public bool IsUndoOperation
        {
            get { return !mbIsApplyOperation; }
        }

        protected Difference mDiff;
        protected string mNewName;
        protected bool mbIsApplyOperation;
    }

    /// <summary>
    /// Public fields that group a merge result with the destination and ancestor trees; nothing
    /// here fills them.
    /// </summary>
    public class CalculateMergeResult
    {
        public MergeResult Result;
        public Codice.CM.Common.Tree.TreeNode DstTree;
        public Codice.CM.Common.Tree.TreeNode AncestorTree;
    }
}
