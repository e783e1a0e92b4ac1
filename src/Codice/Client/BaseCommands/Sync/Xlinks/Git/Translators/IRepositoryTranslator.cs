/*
 * Exposes a repository mapping and translates between changeset Guids and commit strings. The
 * changeset-to-commit direction also takes the root repository name and changeset as context.
 */
using System;

using Codice.Client.BaseCommands.Sync.Settings.Git;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public interface IRepositoryTranslator
    {
        GitRepositoryMapping Mapping { get; }

        string GetChangesetCommit(
            Guid csetGuid, string rootRepName, long rootCset);

        Guid GetCommitChangeset(string commit);
    }
}
