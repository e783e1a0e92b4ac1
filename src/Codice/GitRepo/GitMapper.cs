/*
 * Turns one converted changeset tree plus its commit data into a git commit SHA and records which
 * git objects that commit uses. The constructor wires the memory and disk object builders to one
 * stream adapter and output folder and shares them among the blob, tree and commit builders.
 * CalculateMappings hashes the tree, builds the commit, stores the commit's object list and
 * returns its SHA.
 */
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

using Codice.Foreign;

namespace Codice.GitRepo
{
    internal class GitMapper
    {
        internal GitMapper(string outputObjectsFolder)
        {
            GitServerStreamAdapter memoryStreamFactory = new GitServerStreamAdapter();
            MemoryObjectBuilder memoryObjectBuilder = new MemoryObjectBuilder(
                memoryStreamFactory, outputObjectsFolder);
            DiskObjectBuilder diskObjectBuilder = new DiskObjectBuilder(
                memoryStreamFactory, outputObjectsFolder);

            mCommitBuilder = new CommitBuilder(memoryObjectBuilder);
            mTreeHasher = new TreeHasher(
                new BlobBuilder(memoryObjectBuilder, diskObjectBuilder),
                new TreeBuilder(memoryObjectBuilder),
                null);

            // Commit object lists are stored in the parent directory of the objects folder, not
            // inside it.
            mCommitsStorage = new CommitObjectsStorage(Path.GetDirectoryName(outputObjectsFolder));
        }

        internal string CalculateMappings(GitCommit commit, TreeForeignNode tree)
        {
            List<ObjectId> commitObjects = new List<ObjectId>();
            // Fills commitObjects with the IDs produced while hashing the tree. The tree is hashed
            // before the commit is built from tree.Revision.
            mTreeHasher.ProcessTree(tree, commitObjects);

            ObjectId commitToStore = mCommitBuilder.Build(commit, tree.Revision);
            string commitSha = commitToStore.Sha;
            mCommitsStorage.SaveCommitObjects(commitSha, commitObjects);
            return commitSha;
        }

        CommitBuilder mCommitBuilder;
        TreeHasher mTreeHasher;
        CommitObjectsStorage mCommitsStorage;
    }
}
