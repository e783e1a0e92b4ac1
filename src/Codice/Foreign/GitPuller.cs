/*
 * Pulls history from a git remote through a GitPackage. GetRevisions downloads a pack with
 * PackageDownloader, installs it as the package's object database, and turns the commit list into
 * GitCommit records, each with a first parent and any extra merge parents. The other readers use
 * that same package: trees become TreeForeignNode hierarchies whose submodule xlinks get URLs from
 * .gitmodules, blobs stream to files through one reused 4MB buffer, and annotated tags are
 * followed to their commit. Dispose releases the package and, when present, the downloader.
 */
using System;
using System.IO;
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.LogWrapper;
using Codice.Foreign.Git.Submodules;

namespace Codice.Foreign
{
    public class GitPuller : IGitPuller, ICommitReferenceResolver, IRepositoryPuller, IDisposable
    {
        /// <summary>
        /// Builds only the package, the buffer and a comment builder with an empty server URI;
        /// mDownloader stays null, so only the internal constructor sets up downloading.
        /// </summary>
        public GitPuller(GitPackage package)
        {
            mPackage = package;
            mBlobBuffer = new byte[GitConstants.MAX_BUFFER_SIZE];
            mCommentBuilder = new ForeignPullChangesetCommentBuilder(TRACE_INFO_FORMAT, null, string.Empty, null);
        }

        /// <summary>
        /// Creates the package first because the downloader is bound to the package's remote; the
        /// negotiation callbacks query syncProvider, and serverUri and traceInfo go to the comment
        /// builder.
        /// </summary>
        internal GitPuller(
            string serverUri,
            string user,
            string password,
            IForeignChangesetProvider syncProvider,
            StatusContainer statusContainer,
            TraceInfo traceInfo)
        {
            mPackage = new GitPackage(serverUri, statusContainer, user, password);
            mDownloader = new PackageDownloader(mPackage.GitRemote, syncProvider, statusContainer);
            mBlobBuffer = new byte[GitConstants.MAX_BUFFER_SIZE];
            mCommentBuilder = new ForeignPullChangesetCommentBuilder(TRACE_INFO_FORMAT, null, serverUri, traceInfo);
        }

        /// <summary>
        /// The download must come before ReadPackage because a fetched pack replaces the package's
        /// object database. When nothing was downloaded, the existing database is read.
        /// </summary>
        public List<GitCommit> GetRevisions()
        {
            DownloadPackage();
            CommitList commitList = mPackage.ReadPackage();

            return ProcessCommits(commitList);
        }

        public long GetFile(string blobSha, string outputFile)
        {
            Blob blob = mPackage.GetBlob(blobSha);
            return ReadBlob(blob, outputFile);
        }

        public TreeForeignNode GetForeignTree(string rev)
        {
            Commit commit = mPackage.GetCommit(rev);

            // When the root tree is only a reference, a placeholder directory node flagged as a
            // reference is returned instead of adapting the tree.
            if (mPackage.IsReference(commit.TreeId.Sha))
                return new TreeForeignNode(
                    commit.TreeId.Sha,
                    string.Empty,
                    TreeForeignNode.Mode.Directory, true);

            TreeForeignNode root = mForeignNodeAdapter.Adapt(commit.Tree);
            UpdateXlinks(root);
            return root;
        }

        /// <summary>
        /// Follows chained annotated tags until one targets a commit. For example, tag A pointing
        /// to tag B pointing to commit C returns C's SHA with B's message, tagger and UTC ticks. A
        /// missing annotation, or a target that is neither a tag nor a commit, yields null.
        /// </summary>
        public GitTagExtendedInfo GetTagExtendedInfo(string sha)
        {
            TagAnnotation tag = mPackage.GetTagAnnotation(sha);

            if (tag == null)
                return null;

            while (!(tag.Target is Commit))
            {
                if (!(tag.Target is TagAnnotation))
                    return null;

                tag = mPackage.GetTagAnnotation(tag.Target.Sha);

                if (tag == null)
                    return null;
            }

            return new GitTagExtendedInfo(
                tag.Target.Sha,
                tag.Message,
                tag.Tagger.Name,
                tag.Tagger.When.UtcTicks);
        }

        /// <summary>
        /// Parses the root .gitmodules blob and gives each matching xlink its URL. A .gitmodules
        /// that is itself a reference node is removed from the tree and nothing is updated.
        /// </summary>
        void UpdateXlinks(TreeForeignNode tree)
        {
            TreeForeignNode node = tree.GetChildByName(SUBMODULES_FILE_NAME);

            if (node == null)
                return;

            if (node.IsReference)
            {
                tree.RemoveChild(node);
                return;
            }

            IList<Submodule> submodules = SubmoduleParser.GetSubmodules(mPackage.GetBlob(node.Revision).ContentStream);
            foreach (Submodule submodule in submodules)
            {
                TreeForeignXlink xlink = GetSubmoduleNode(submodule.Path, tree);

                if (xlink == null)
                    continue;

                xlink.UpdateTargetUrl(submodule.Url);
            }
        }

        /// <summary>
        /// Walks the path one segment at a time from the root, dropping empty segments, so
        /// "lib//ext/" looks up lib and then ext. Returns null if any segment is missing or the
        /// final node isn't an xlink.
        /// </summary>
        TreeForeignXlink GetSubmoduleNode(string path, TreeForeignNode tree)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            string[] nodes = path.Split(
                new char[] { GitConstants.PATH_SEPARATOR_CHAR }, StringSplitOptions.RemoveEmptyEntries);

            TreeForeignNode currentTree = tree;
            foreach (string node in nodes)
            {
                currentTree = currentTree.GetChildByName(node);

                if (currentTree == null)
                    return null;
            }
            return currentTree as TreeForeignXlink;
        }

        public void Dispose()
        {
            if (mPackage != null)
                mPackage.Dispose();

            if (mDownloader == null)
                return;

            mDownloader.Dispose();
        }

        public string GetReferenceName(string rev)
        {
            return mPackage.GetReferenceName(rev);
        }

        public IList<ForeignReference> GetHeadsToUpdate()
        {
            return mPackage.GetHeadsToUpdate();
        }

        public ForeignReferences GetRepositoryReferences()
        {
            return mPackage.GetReferences();
        }

        internal void Initialize()
        {
            mPackage.Initialize();
            LogCallBackInformation();
        }

        void DownloadPackage()
        {
            string indexPath = mDownloader.Download();

            if (indexPath == null)
                return;

            ObjectDatabase database = InstanceDatabase(indexPath);

            mPackage.SetDatabase(database);
        }

        /// <summary>
        /// Emits one GitCommit per commit, in the list's order. The date is the committer time in
        /// UTC, the owner is the author name, and the comment is built from the SHA and message. A
        /// root commit gets ForeignRevision.NO_REVISION as its parent.
        /// </summary>
        public List<GitCommit> ProcessCommits(CommitList commitList)
        {
            List<GitCommit> gitCommits = new List<GitCommit>();
            List<string> merges = new List<string>();

            while (commitList.HasMoreCommits())
            {
                Commit commit = commitList.NextCommit();
                // The merges list is reused across commits, so it must be cleared before each one
                // is filled.
                merges.Clear();

                ObjectId parent = GetParentAndMerges(commit, commitList, merges);
                string parentSha = ForeignRevision.NO_REVISION;
                if (parent != null)
                    parentSha = parent.Sha;

                string comment = mCommentBuilder.GetComment(commit.Sha, commit.Message);
                GitCommit gitCommit = new GitCommit(
                    commit.Author.Name, comment, commit.Committer.When.UtcDateTime, commit.Sha, parentSha);

                gitCommit.SetAuthorInfo(commit.Author.Name, commit.Author.Email, commit.Author.When);
                gitCommit.SetCommitterInfo(commit.Committer.Name, commit.Committer.Email, commit.Committer.When);

                foreach (string mergeSha in merges)
                {
                    gitCommit.AddMerge(mergeSha);
                }
                gitCommits.Add(gitCommit);
            }
            return gitCommits;
        }

        /// <summary>
        /// The first parent is returned as the parent and every later parent goes into merges; for
        /// example, parents P1, P2, P3 give parent P1 and merges P2, P3.
        /// </summary>
        static ObjectId GetParentAndMerges(Commit commit, CommitList commitList, List<string> merges)
        {
            if (commit.ParentsCount == 0)
                return null;

            ObjectId parent = null;
            bool isParent = true;
            foreach (ObjectId parentId in commit.ParentIds)
            {
                if (isParent)
                {
                    parent = parentId;
                    isParent = false;
                    continue;
                }
                merges.Add(parentId.Sha);
            }
            return parent;
        }

        /// <summary>
        /// Copies the blob in chunks of up to 4MB through the shared mBlobBuffer, overwriting any
        /// existing file, and returns the resulting file length.
        /// </summary>
        long ReadBlob(Blob blob, string outputFile)
        {
            using (Stream outputFileStream = File.Create(outputFile))
            {
                Stream blobContent = blob.ContentStream;
                int blobInitialBufferSize;
                while ((blobInitialBufferSize = blobContent.Read(
                           mBlobBuffer,
                           0,
                           mBlobBuffer.Length)) > 0)
                {
                    outputFileStream.Write(mBlobBuffer, 0, blobInitialBufferSize);
                }
                return outputFileStream.Length;
            }
        }

        /// <summary>
        /// A path ending in .pack is indexed into a new database; any other path is opened directly
        /// as an object database.
        /// </summary>
        ObjectDatabase InstanceDatabase(string path)
        {
            if (path.EndsWith(".pack"))
                return GetDatabaseFromIndexFile(path);
            return new ObjectDatabase(path);
        }

        /// <summary>
        /// The out folder is relative to the current directory; the Indexer writes its output there
        /// and builds the database from the pack.
        /// </summary>
        ObjectDatabase GetDatabaseFromIndexFile(string path)
        {
            Directory.CreateDirectory(OUT_FOLDER);

            var indexer = new Indexer(OUT_FOLDER);
            indexer.IndexStream(new FileStream(path, FileMode.Open, FileAccess.Read));
            return indexer.DatabaseFromPackfile();
        }

        void LogCallBackInformation()
        {
            // TimeElapsed accumulates Environment.TickCount milliseconds, so dividing by 1000 logs
            // seconds.
            mLogPerf.DebugFormat(
                "CallBack LookupRequest, time: {0}; calls: {1}{2}",
                mDownloader.LookupRequestInfo.TimeElapsed / 1000.0,
                mDownloader.LookupRequestInfo.CallCount,
                Environment.NewLine);
            mLogPerf.DebugFormat(
                "CallBack RequestCommits, time: {0}; calls: {1}{2}",
                mDownloader.RequestsCommitsInfo.TimeElapsed / 1000.0,
                mDownloader.RequestsCommitsInfo.CallCount,
                Environment.NewLine);
        }

        ForeignNodeAdapter mForeignNodeAdapter = new ForeignNodeAdapter();
        PackageDownloader mDownloader;
        GitPackage mPackage;
        readonly byte[] mBlobBuffer;

        ForeignPullChangesetCommentBuilder mCommentBuilder;

        const string TRACE_INFO_FORMAT = "Git commit:{1}@{2}";
        const string SUBMODULES_FILE_NAME = ".gitmodules";
        const string OUT_FOLDER = "out";

        static readonly ILog mLogPerf = LogManager.GetLogger("sync-perf");
    }
}
