/*
 * Finds a difference's repository from its revision, then its base, returning RepId.Invalid when
 * both are null.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.CM.Server.Merge.MultiFile
{
    internal static class DifferenceRepId
    {
        internal static RepId Get(Difference difference)
        {
            if (difference.RevInfo != null)
                return difference.RevInfo.RepId;

            if (difference.Base != null)
                return difference.Base.RepId;

            return RepId.Invalid;
        }
    }
}
