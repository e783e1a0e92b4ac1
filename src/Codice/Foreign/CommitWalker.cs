/*
 * Collects the commits reachable from the given heads and tags and assigns each commit a reference
 * name. Each head is followed along first parents, and each commit is cached the first time it is
 * seen. Second and later parents are queued as pending merges and walked after all heads, then
 * again after the tags. A non-master head stops once it steps onto a commit referenced by a head,
 * while master is followed to its root. The result is the cache contents, which carry no ordering
 * guarantee.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public class CommitWalker
    {
        internal CommitWalker(ObjectDatabase database)
        {
            mAdapter = new LibGit2ObjectsAdapter(database);
        }

        /// <summary>
        /// Lets callers supply their own adapter for object lookup and parent enumeration instead
        /// of wrapping an ObjectDatabase.
        /// </summary>
        public CommitWalker(ILibGit2ObjectsAdapter adapter)
        {
            mAdapter = adapter;
        }
        
        internal ReferenceMapper ReferenceMapper
        {
            get { return mReferenceMapper; }
        }

        /// <summary>
        /// Resets the mapper, merge queue and cache on every call, so state from an earlier walk is
        /// not carried over.
        /// </summary>
        public List<GitObject> WalkReferences(
            List<PktRef> heads, List<PktRef> tags)
        {
            mReferenceMapper = new ReferenceMapper(heads, tags);
            mPendingMerges = new Queue<CommitWithReference>();

            mCommitCache = new Dictionary<string, GitObject>();

            foreach (PktRef head in heads)
            {
                bool bIsMasterBranch = ReferenceMapper.IsMasterBranch(head.Name);
                WalkReference(head, bIsMasterBranch);
            }

            // Merges found along heads are drained before tags are walked, so commits reachable
            // from heads are claimed first.
            WalkMerges();

            foreach (PktRef tag in tags)
            {
                WalkTag(tag);
            }

            WalkMerges();

            return new List<GitObject>(mCommitCache.Values);
        }

        public string GetWalkedReference(string commit)
        {
            return mReferenceMapper.GetReference(commit);
        }

        private void WalkReference(PktRef reference, bool bIsMaster)
        {
            ObjectId currentId = reference.Id;

            if (IsAlreadyProcessed(currentId))
                return;

            GitObject commit = GetCommit(currentId);

            while (commit != null)
            {
                if (IsAlreadyProcessed(commit.Id))
                    break;

                CacheCommit(commit);
                mReferenceMapper.MapCommitToReference(commit, reference);

                EnqueueMerges(commit, reference);

                commit = GetParentCommit(commit);

                // The check applies to the parent just fetched. That parent is left for its own
                // head's walk, unless this walk started from master.
                if (mReferenceMapper.IsCommitReferencedByHead(commit) && !bIsMaster)
                    break;
            }
        }

        /// <summary>
        /// A lightweight tag resolves directly to a commit. Otherwise the id is tried as an
        /// annotated tag and its target commit is used. Anything else is skipped.
        /// </summary>
        private void WalkTag(PktRef reference)
        {
            GitObject commit = GetCommit(reference.Id);
            if (commit == null)
                commit = GetTagAnnotationCommit(reference.Id);

            if (commit == null)
                return;

            WalkNotHeadedCommit(commit, reference, true);
        }

        private void WalkMerges()
        {
            while (mPendingMerges.Count > 0)
            {
                CommitWithReference mergeCommit = mPendingMerges.Dequeue();
                if (IsAlreadyProcessed(mergeCommit.Commit.Id))
                    continue;

                WalkNotHeadedCommit(
                    mergeCommit.Commit, mergeCommit.Reference, false);
            }
        }

        /// <summary>
        /// Walks first parents until it reaches an already cached commit or a root, collecting the
        /// new commits along the way. Tags, or chains that end at a root, map to the given
        /// reference. Otherwise the chain takes the reference name of the commit it joined. For
        /// example, merge-side commits A then B, whose parent C was walked from branch "main", are
        /// both mapped to C's name.
        /// </summary>
        private void WalkNotHeadedCommit(
            GitObject commit,
            PktRef reference,
            bool bUseCurrentReference)
        {
            List<GitObject> commits = new List<GitObject>();

            GitObject currentCommit = commit;
            while (currentCommit != null)
            {
                if (IsAlreadyProcessed(currentCommit.Id))
                    break;

                commits.Add(currentCommit);
                CacheCommit(currentCommit);
                EnqueueMerges(currentCommit, reference);

                currentCommit = GetParentCommit(currentCommit);
            }

            // currentCommit is null here only when the chain ended at a root, so there is no
            // joined commit to borrow a name from.
            if (bUseCurrentReference || currentCommit == null)
            {
                MapCommitsToReference(commits, reference);
                return;
            }

            string refName = mReferenceMapper.GetReference(currentCommit.Sha);
            MapCommitsToReference(commits, refName);
        }

        private void MapCommitsToReference(List<GitObject> commits, PktRef reference)
        {
            foreach (GitObject commit in commits)
            {
                mReferenceMapper.MapCommitToReference(commit, reference);
            }
        }

        private void MapCommitsToReference(List<GitObject> commits, string refName)
        {
            foreach (GitObject commit in commits)
            {
                mReferenceMapper.MapCommitToReference(commit, refName);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate SHA. Every caller checks IsAlreadyProcessed first.
        /// </summary>
        private void CacheCommit(GitObject commit)
        {
            mCommitCache.Add(commit.Sha, commit);
        }

        private bool IsAlreadyProcessed(ObjectId commit)
        {
            return mCommitCache.ContainsKey(commit.Sha);
        }

        private GitObject GetCommit(ObjectId id)
        {
            return mAdapter.Lookup(id, GitObjectType.Commit);
        }

        private GitObject GetTagAnnotationCommit(ObjectId id)
        {
            TagAnnotation tag = mAdapter.Lookup(id, GitObjectType.Tag) as TagAnnotation;
            if(tag == null)
                return null;
            return GetCommit(tag.Target.Id);
        }

        /// <summary>
        /// Follows only the first parent. Returns null for a root, or when the adapter's lookup
        /// finds no commit for that id.
        /// </summary>
        private GitObject GetParentCommit(GitObject commit)
        {
            foreach (ObjectId parentRevision
                in mAdapter.GetCommitParentIds(commit))
            {
                return GetCommit(parentRevision);
            }

            return null;
        }

        /// <summary>
        /// The first parent is skipped because the walk loops follow it themselves. Only the other
        /// parents, when not yet cached and found by lookup, become pending merges tagged with the
        /// reference being walked.
        /// </summary>
        private void EnqueueMerges(GitObject commit, PktRef reference)
        {
            if (commit == null)
                return;

            bool bFirstParent = true;
            foreach (ObjectId parentRevision in
                mAdapter.GetCommitParentIds(commit))
            {
                if (bFirstParent)
                {
                    bFirstParent = false;
                    continue;
                }

                if (IsAlreadyProcessed(parentRevision))
                    continue;

                GitObject parentCommit = GetCommit(parentRevision);
                if (parentCommit == null)
                    continue;

                mPendingMerges.Enqueue(
                    new CommitWithReference(parentCommit, reference));
            }
        }

        /// <summary>
        /// Pairs a pending merge parent with the reference that was being walked when the parent
        /// was found.
        /// </summary>
        internal class CommitWithReference
        {
            internal GitObject Commit;
            internal PktRef Reference;

            internal CommitWithReference(GitObject commit, PktRef reference)
            {
                Commit = commit;
                Reference = reference;
            }
        }

        Dictionary<string, GitObject> mCommitCache;
        Queue<CommitWithReference> mPendingMerges;

        ReferenceMapper mReferenceMapper;

        ILibGit2ObjectsAdapter mAdapter;
    }
}
