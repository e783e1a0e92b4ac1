/*
 * Hands out the commits of a fetched set in an order where each commit comes after its parents
 * that are also in the set. The constructor indexes the commits by SHA and records each one as a
 * child of its first parent. It then queues the roots: commits with no parents, or whose first
 * parent is not in the set. Each NextCommit call marks a commit as processed and queues its
 * first-parent children. A merge whose other parent is still unprocessed goes back to the end of
 * the queue until that parent is done. Callers loop on HasMoreCommits before each NextCommit.
 */
using System.Collections.Generic;
using LibGit2Sharp;

namespace Codice.Foreign
{
    public class CommitList
    {
        internal CommitList(List<Commit> commits)
        {
            InitializeCaches(commits);

            List<Commit> roots = GetRootCommits(commits);
            foreach (Commit root in roots)
            {
                mPendingCommits.Enqueue(root);
            }
        }

        /// <summary>
        /// Rotates the queue looking for a commit whose parents in the set are all processed. For
        /// example, with 3 queued commits it tries at most 4 dequeues (times + 1) and then throws.
        /// Calling it on an empty queue fails in Queue.Dequeue, which is why HasMoreCommits is
        /// checked first.
        /// </summary>
        internal Commit NextCommit()
        {
            int times = mPendingCommits.Count;
            int count = 0;

            do
            {
                Commit commit = mPendingCommits.Dequeue();
                if (CanBeProcessed(commit))
                {
                    mProcessedCommits.Add(commit.Sha, commit);
                    // Children are queued only when their first parent is returned here. A merge
                    // reached this way may still wait in the queue for its other parents.
                    EnqueueChildren(commit);
                    return commit;
                }

                mPendingCommits.Enqueue(commit);
                count++;
            }
            while (count <= times);


            throw new ForeignSCMLocalizableException("BISYNC_COMMITS_CANNOT_BE_PROCESSED");
        }

        internal bool HasMoreCommits()
        {
            return (mPendingCommits.Count != 0);
        }

        /// <summary>
        /// True for any id that is not in the list given to the constructor. Such parents are
        /// treated as already available and never block a commit.
        /// </summary>
        internal bool IsDiscardableCommit(ObjectId id)
        {
            return !mCommitCache.ContainsKey(id.Sha);
        }

        private bool CanBeProcessed(Commit commit)
        {
            // Covers root commits and commits whose parents are all outside the set.
            if (!HasAnyDependency(commit))
                return true;

            foreach (ObjectId parent in commit.ParentIds)
            {
                if ((!IsDiscardableCommit(parent)) && (!IsAlreadyProcessed(parent)))
                    return false;
            }

            return true;
        }

        private List<Commit> GetRootCommits(IList<Commit> commits)
        {
            List<Commit> result = new List<Commit>();

            foreach (Commit commit in commits)
            {
                if(IsRootCommit(commit))
                    result.Add(commit);
            }
            return result;
        }

        /// <summary>
        /// Only the first parent decides root status. A merge whose first parent is outside the set
        /// is a root even if a later parent is inside it; CanBeProcessed then holds it back.
        /// </summary>
        private bool IsRootCommit(Commit commit)
        {
            if (commit.ParentsCount == 0)
                return true;

            ObjectId parentId = GetRealParent(commit);
            return !mCommitCache.ContainsKey(parentId.Sha);
        }

        private bool HasAnyDependency(Commit commit)
        {
            if (commit.ParentsCount == 0)
                return false;

            foreach (ObjectId parent in commit.ParentIds)
            {
                if (mCommitCache.ContainsKey(parent.Sha))
                    return true;
            }

            return false;
        }

        private bool IsAlreadyProcessed(ObjectId commitId)
        {
            return mProcessedCommits.ContainsKey(commitId.Sha);
        }

        private void InitializeCaches(List<Commit> commits)
        {
            foreach (Commit commit in commits)
            {
                mCommitCache.Add(commit.Sha, commit);

                if (commit.ParentsCount != 0)
                {
                    // Children are indexed by first parent only, matching how IsRootCommit and
                    // EnqueueChildren follow the history.
                    ObjectId parentId = GetRealParent(commit);
                    AddChildren(mChildren, parentId, commit);
                }
            }
        }

        /// <summary>
        /// Returns the first parent id, or null when there are none. Both callers check
        /// ParentsCount first, so null does not reach them.
        /// </summary>
        private ObjectId GetRealParent(Commit commit)
        {
            foreach (ObjectId parent in commit.ParentIds)
            {
                return parent;
            }

            return null;
        }

        /// <summary>
        /// The table value is a single Commit for one child and becomes a List&lt;Commit&gt; when a
        /// second child arrives. Later children are appended to that list.
        /// </summary>
        private void AddChildren(
            Dictionary<string, object> childrenTable,
            ObjectId parent,
            Commit child)
        {
            object currentChildrens;
            childrenTable.TryGetValue(parent.Sha, out currentChildrens);

            if (currentChildrens == null)
            {
                childrenTable[parent.Sha] = child;
                return;
            }

            List<Commit> childrenList;
            if (currentChildrens is Commit)
            {
                childrenList = new List<Commit>();
                childrenList.Add((currentChildrens as Commit));
                childrenTable[parent.Sha] = childrenList;
            }
            else
            {
                childrenList = currentChildrens as List<Commit>;
            }

            childrenList.Add(child);
        }

        private void EnqueueChildren(Commit commit)
        {
            // The value is null, a single Commit, or a List<Commit>, as built by AddChildren.
            object childrens = GetChildren(commit);
            if (childrens == null)
                return;

            if (childrens is Commit)
            {
                mPendingCommits.Enqueue(childrens as Commit);
                return;
            }

            foreach(Commit child in (childrens as IList<Commit>))
            {
                mPendingCommits.Enqueue(child);
            }
        }

        private object GetChildren(Commit commit)
        {
            object childrens;
            mChildren.TryGetValue(commit.Sha, out childrens);
            return childrens;
        }

        Queue<Commit> mPendingCommits = new Queue<Commit>();
        Dictionary<string, Commit> mProcessedCommits = new Dictionary<string, Commit>();

        Dictionary<string, Commit> mCommitCache = new Dictionary<string, Commit>();
        /// <summary>
        /// Keyed by parent SHA. The parent may be outside the set, in which case its children are
        /// never queued through it.
        /// </summary>
        Dictionary<string, object> mChildren = new Dictionary<string, object>();
    }
}
