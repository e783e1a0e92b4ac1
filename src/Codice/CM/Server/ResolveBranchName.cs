/*
 * Resolves a branch id to its full name. When the query yields null or empty, it falls back to the
 * id as text, for example "42".
 */
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal static class ResolveBranchName
    {
        internal static string GetBranchName(
            RepId repId,
            long branchId)
        {
            string compoundIdsMapName = DataQueryFactory.Get().GetFullBranchName(
                repId, branchId);

            if (string.IsNullOrEmpty(compoundIdsMapName))
                return branchId.ToString();

            return compoundIdsMapName;
        }
    }
}
