/*
 * Deletes cloud data by scope: given revisions, a repository's revision data or backups, or a
 * whole organization. Only the organization call returns nothing.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Cloud
{
    public interface IDeleteFromCloud
    {
        ulong Revisions(
            uint orgId,
            RepId repId,
            HashSet<long> revIds);

        void Organization(
            uint orgId);

        ulong RepositoryRevisionData(
            uint orgId,
            RepId repId);

        ulong RepositoryBackups(
            uint orgId,
            RepId repId);
    }
}
