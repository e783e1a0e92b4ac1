/*
 * Attempts to delete the blob data for a set of file revisions in one changeset of a repository.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs
{
    interface IDeleteChangesetFileBlobs
    {
        void TryDelete(
            uint orgId,
            RepId repId,
            HashSet<int> fileRevIds,
            int csetId);
    }
}
