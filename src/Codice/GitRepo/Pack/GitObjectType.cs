/*
 * Enumerates four Git object kinds, numbered from zero in declared order.
 */
namespace Codice.GitRepo.Pack
{
    enum GitObjectType
    {
        Commit,
        Blob,
        Tree,
        Tag
    }
}
