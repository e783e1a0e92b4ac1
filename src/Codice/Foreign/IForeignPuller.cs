/*
 * Reads a foreign repository by integer revision: checks for newer revisions, lists changesets for
 * a path from a start or within a range, and writes one file to an output path.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface IForeignPuller
    {
        bool AreThereNewerRevisions(int rev);

        List<ForeignChangeset> GetRevisions(int start, int end, string path);

        List<ForeignChangeset> GetRevisions(int start, string path);

        long GetFile(ForeignChangeset changeset, string path, string outputFile);

        void Dispose();
    }
}
