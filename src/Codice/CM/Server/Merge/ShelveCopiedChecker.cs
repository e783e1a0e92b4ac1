using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Helpers that tell whether a diff or conflict comes from a shelve, which is recognised by a
    /// revision whose branch id is -1.
    /// </summary>
    internal static class ShelveCopiedChecker
    {
        internal static bool IsPromotedShelveCopiedFile(IntermediateFileConflict conflict)
        {
            // A destination with changed content makes it a real conflict, so the file is not
            // treated as a promoted shelve copy.
            if (conflict.DstDiff.IsContentChanged)
                return false;

            return IsShelveRevision(conflict.SrcDiff.RevInfo);
        }

        internal static bool IsShelveAddedFile(Difference diff)
        {
            if (diff.Status != Difference.DiffNodeStatus.Added)
                return false;

            if (!IsShelveRevision(diff.RevInfo))
                return false;

            // No revision carries a merge-tree-source mark in this version, so a shelve revision
            // is enough.
            return true;
        }

        internal static bool IsShelveCopiedFile(FileConflict conflict)
        {
            // A source that only changed filesystem protection does not count as a shelve copy.
            if (conflict.Src.OnlyChangedItemFsProtection)
                return false;

            return IsShelveRevision(conflict.Src.RevInfo);
        }

        private static bool IsShelveRevision(RevisionInfo revInfo)
        {
            // A target without changeset is considered a shelve
            return revInfo != null && revInfo.BranchId == -1L;
        }
    }
}
