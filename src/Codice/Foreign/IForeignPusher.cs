/*
 * Declares preparing, checking, committing (which returns an int) and abandoning a commit built
 * from a changeset and its changes.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface IForeignPusher
    {
        string GetNewDiskFilePath();

        void PrepareCommit(PlasticChangeset changeset, List<ForeignChange> changes);

        void CheckCommit();

        int Commit();

        void AbandonCommit();

        void Dispose();
    }
}
