/*
 * Checks whether a revision exists and returns the latest synchronized revisions, limited by
 * count.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface IForeignChangesetProvider
    {
        bool Exists(string revision);

        List<string> GetLatestSynchronized(int count);
    }
}
