/*
 * Maps a changeset Guid within a repository to its numeric changeset id.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IChangesetGuidResolver
    {
        long GetChangesetId(RepositoryInfo repInfo, Guid csetGuid);
    }
}
