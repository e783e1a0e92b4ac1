/*
 * Declares one query that returns a foreign repository's references.
 */
namespace Codice.Foreign
{
    public interface IRepositoryPuller
    {
        ForeignReferences GetRepositoryReferences();
    }
}
