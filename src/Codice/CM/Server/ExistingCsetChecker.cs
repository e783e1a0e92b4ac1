/*
 * Throws a CmException carrying the changeset id when the changeset does not exist in the
 * repository, using the caller's error key or CS_NOT_FOUND when that key is null or empty.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data;

namespace Codice.CM.Server
{
    internal static class ExistingCsetChecker
    {
        internal static void CheckChangesetExists(
            RepId repId, long csetId, string notFoundErrorKey)
        {
            if (DataQueryFactory.Get().ChangesetExists(repId, csetId))
                return;

            if (string.IsNullOrEmpty(notFoundErrorKey))
                notFoundErrorKey = "CS_NOT_FOUND";

            throw new CmException(notFoundErrorKey, csetId);
        }
    }
}
