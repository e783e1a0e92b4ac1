/*
 * Maps a revision string to a reference name and lists the foreign references whose heads need
 * updating.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface ICommitReferenceResolver
    {
        string GetReferenceName(string rev);

        IList<ForeignReference> GetHeadsToUpdate();
    }
}
