/*
 * Wraps LibGit2Sharp lookups: the parent ids of a commit, and an object by id and type.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public interface ILibGit2ObjectsAdapter
    {
        IEnumerable<ObjectId> GetCommitParentIds(GitObject commit);

        GitObject Lookup(ObjectId id, GitObjectType type);
    }
}
