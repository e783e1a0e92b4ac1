/*
 * Turns foreign commits into git objects and collects what a push needs. The constructor sets up
 * one sync adapter and the repository's objects directory for both a disk builder and a memory
 * builder. Blobs go through both builders, while trees and commits go only through the memory
 * builder, and the tree hasher is given the shared PackBuilder. ExportCommit processes the tree
 * before it builds the commit from tree.Revision, so the tree objects are produced first. Branch
 * and tag registrations build up in UpdateRefs until the caller reads them together with
 * PackBuilder.
 */
using Codice.LogWrapper;
using LibGit2Sharp;

namespace Codice.Foreign
{
    public class CommitExporter
    {
        /// <summary>
        /// Shared with the TreeHasher, so the tree objects it handles and the commit objects
        /// inserted by ExportCommit go into this one builder.
        /// </summary>
        public PackBuilder PackBuilder
        {
            get { return mPackBuilder; }
        }

        /// <summary>
        /// Grows with each RegisterBranch or RegisterTag call and is never cleared, so one
        /// exporter's list covers all references registered on it.
        /// </summary>
        public System.Collections.Generic.List<PushUpdate> UpdateRefs
        {
            get { return mUpdateRefs; }
        }

        System.Collections.Generic.List<PushUpdate> mUpdateRefs =
            new System.Collections.Generic.List<PushUpdate>();

        public CommitExporter(Repository repository)
        {
            string gitObjectsPath = System.IO.Path.Combine(repository.Info.Path, "objects");

            mPackBuilder = new PackBuilder(repository);

            GitSyncStreamAdapter syncAdapter = new GitSyncStreamAdapter();
            DiskObjectBuilder objectBuilder = new DiskObjectBuilder(syncAdapter, gitObjectsPath);
            MemoryObjectBuilder memoryBuilder = new MemoryObjectBuilder(syncAdapter, gitObjectsPath);

            BlobBuilder blobBuilder = new BlobBuilder(memoryBuilder, objectBuilder);
            TreeBuilder treeBuilder = new TreeBuilder(memoryBuilder);

            mTreeHasher = new TreeHasher(blobBuilder, treeBuilder, mPackBuilder);
            mCommitBuilder = new CommitBuilder(memoryBuilder);
        }

        /// <summary>
        /// Returns the hex SHA of the new commit, which callers can pass as rev to RegisterBranch
        /// or RegisterTag.
        /// </summary>
        public string ExportCommit(GitCommit commit, TreeForeignNode tree)
        {
            // Must come before Build, because the commit is created from tree.Revision of this
            // same tree.
            mTreeHasher.ProcessTree(tree);
            ObjectId commitId = mCommitBuilder.Build(commit, tree.Revision);
            mLog.DebugFormat("{0} - commit", commitId.Sha);
            mPackBuilder.Insert(commitId, null);
            return commitId.Sha;
        }

        public void RegisterBranch(string refName, string rev)
        {
            // A short name such as "dev" becomes "refs/heads/dev". Tags get "refs/tags/" the same
            // way.
            string fullReference = "refs/heads/" + refName;
            RegisterReference(fullReference, rev);
        }

        public void RegisterTag(string refName, string rev)
        {
            string fullReference = "refs/tags/" + refName;
            RegisterReference(fullReference, rev);
        }

        private void RegisterReference(string fullReference, string rev)
        {
            PushUpdate pushReference = new PushUpdate();
            pushReference.Refname = fullReference;
            // rev is parsed as a SHA string into an ObjectId, so it must be a valid object id,
            // such as a value returned by ExportCommit.
            pushReference.Id = new ObjectId(rev);

            mUpdateRefs.Add(pushReference);
        }

        private TreeHasher mTreeHasher;
        private CommitBuilder mCommitBuilder;
        private PackBuilder mPackBuilder;

        private static ILog mLog = LogManager.GetLogger("Git");
    }
}
