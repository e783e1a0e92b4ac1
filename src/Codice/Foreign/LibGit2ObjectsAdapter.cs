/*
 * Exposes object lookups and commit parent ids from a LibGit2Sharp ObjectDatabase behind
 * ILibGit2ObjectsAdapter.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{

    internal class LibGit2ObjectsAdapter : ILibGit2ObjectsAdapter
    {
        internal LibGit2ObjectsAdapter(ObjectDatabase database)
        {
            mDatabase = database;
        }

        /// <summary>
        /// The object must be a Commit; any other type makes the cast yield null and the call
        /// throw.
        /// </summary>
        public IEnumerable<ObjectId> GetCommitParentIds(GitObject commit)
        {
            return (commit as Commit).ParentIds;
        }

        public GitObject Lookup(ObjectId id, GitObjectType type)
        {
            return mDatabase.Lookup(id, type);
        }

        ObjectDatabase mDatabase;
    }
}
