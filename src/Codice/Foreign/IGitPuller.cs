/*
 * Lists Git commits, writes a blob to an output file and builds the foreign tree for a revision.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface IGitPuller
    {
        List<GitCommit> GetRevisions();

        long GetFile(string blob, string outputFile);

        TreeForeignNode GetForeignTree(string rev);

        void Dispose();
    }
}
