/*
 * Decides whether a conflict or difference can go through semantic merge. A difference qualifies
 * when its revision and its base, where present, are text files and its path maps to a known
 * language. For a move, the path before the move must map to a known language too. A conflict
 * qualifies when every side present qualifies.
 */
using System.IO;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.SemanticMerge;
using Difference = Codice.CM.Common.Merge.Difference;
using DiffMoved = Codice.CM.Common.Merge.DiffMoved;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class SemanticChecker
    {
        /// <summary>
        /// A null side is not checked, so a conflict whose sides are both null counts as semantic.
        /// </summary>
        internal static bool IsSemanticConflict(MergeConflict conflict)
        {
            if (conflict.SrcDiff != null &&
                !IsSemanticDifference(conflict.SrcDiff))
                return false;

            if (conflict.DstDiff != null &&
                !IsSemanticDifference(conflict.DstDiff))
                return false;

            return true;
        }

        internal static bool IsSemanticDifference(Difference difference)
        {
            if ((difference.RevInfo != null)
                && (difference.RevInfo.Type != EnumRevisionType.enTextFile))
                return false;

            if ((difference.Base != null)
                && (difference.Base.Type != EnumRevisionType.enTextFile))
                return false;

            if (!IsSemanticPath(difference.Path))
                return false;

            if (!(difference is DiffMoved))
                return true;

            return IsSemanticPath(((DiffMoved)difference).SrcPath);
        }

        /// <summary>
        /// A path counts as semantic when its language lookup does not return Invalid.
        /// </summary>
        static bool IsSemanticPath(string path)
        {
            LanguageInfo languageInfo = LanguageInfo.GetLanguageInfo(path);
            return languageInfo.Language != Tree.Language.Invalid;
        }
    }
}
