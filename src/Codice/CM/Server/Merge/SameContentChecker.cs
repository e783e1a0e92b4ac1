/*
 * Decides whether a diff really changed content and whether two changed diffs carry the same
 * content, comparing xlinks through XlinkChangedChecker and revisions by reference, id and then
 * hash.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    internal static class SameContentChecker
    {
        /// <summary>
        /// A diff flagged as a content change whose content equals its base counts as unchanged.
        /// </summary>
        internal static bool IsContentChanged(Difference diff)
        {
            if (!diff.IsContentChanged)
                return false;

            return !IsSameContent(diff);
        }

        internal static bool IsSameContent(DiffChanged srcDiff, DiffChanged dstDiff)
        {
            if (srcDiff == null || dstDiff == null)
                return false;

            if (XlinkChecker.IsXlinkDiff(srcDiff))
                return IsSameXlink(
                    XlinkChecker.GetXlinkFromDiff(srcDiff),
                    XlinkChecker.GetXlinkFromDiff(dstDiff));

            // Checked-out state is ignored when comparing the two sides' revisions.
            return IsSameRevision(srcDiff.RevInfo, dstDiff.RevInfo, false);
        }

        static bool IsSameContent(Difference diff)
        {
            if (diff == null)
                return false;

            if (XlinkChecker.IsXlinkDiff(diff))
            {
                DiffXlinkChanged diffXlink = (DiffXlinkChanged)diff;
                return IsSameXlink(diffXlink.Xlink, diffXlink.BaseXlink);
            }

            // Compared against its base, a checked-out revision never counts as the same content.
            return IsSameRevision(diff.RevInfo, diff.Base, true);
        }

        /// <summary>
        /// Order of checks: a null revision is never the same, one reference is, a checked-out side
        /// fails only when asked to check, then equal ids, then equal hashes.
        /// </summary>
        static bool IsSameRevision(
            RevisionInfo rev1, RevisionInfo rev2, bool bCheckLocalChanges)
        {
            if (rev1 == null || rev2 == null)
                return false;

            if (rev1 == rev2)
                return true;

            if (bCheckLocalChanges && (rev1.CheckedOut || rev2.CheckedOut))
                return false;

            if (rev1.Id == rev2.Id)
                return true;

            return rev1.Hash == rev2.Hash;
        }

        static bool IsSameXlink(Xlink xlink1, Xlink xlink2)
        {
            if (xlink1 == null || xlink2 == null)
                return false;

            return !XlinkChangedChecker.IsChanged(xlink1, xlink2);
        }
    }
}
