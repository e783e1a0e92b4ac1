/*
 * Static helpers that tell whether a Difference is an xlink change and read its xlink.
 * IsWritableXlinkCopied is true only for a non-null diff without revision info that is a
 * DiffXlinkChanged whose xlink is writable.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class XlinkChecker
    {
        /// <summary>
        /// The private constructor leaves only the static members usable.
        /// </summary>
        private XlinkChecker()
        {
        }

        internal static bool IsWritableXlinkCopied(Difference srcDiff)
        {
            if (srcDiff == null)
                return false;

            if (srcDiff.RevInfo != null)
                return false; // Not xlink anymore but new change

            DiffXlinkChanged srcXlinkDiff = srcDiff as DiffXlinkChanged;

            if (srcXlinkDiff == null)
                return false;

            return srcXlinkDiff.Xlink.Writable;
        }

        internal static bool IsXlinkDiff(Difference diff)
        {
            return diff is DiffXlinkChanged;
        }

        internal static Xlink GetXlinkFromDiff(Difference diff)
        {
            DiffXlinkChanged xlinkDiff = diff as DiffXlinkChanged;

            // Any diff that is not an xlink change gives null.
            if (xlinkDiff == null)
                return null;

            return xlinkDiff.Xlink;
        }
    }
}
