/*
 * Writes the cloud tree storage for a batch of pushed changesets. The caller stores the package's
 * child items through WriteChildren, and the builder created in WritePartialTrees is handed that
 * same disk cache. WritePartialTrees links the changesets into parent/child trees. Each root is
 * written as a full tree when its parent has no stored tree, or otherwise as a partial tree
 * against the parent's complete tree. Descendants are then written breadth first, each against the
 * rebuilt full tree of its parent. Directory revisions met along the way are tracked, and those
 * still unanchored are written as orphan mappings at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Replication.Cloud
{
    /// <summary>
    /// Holds one tree reader, one tree writer and the children disk cache for its whole lifetime;
    /// Close releases all three.
    /// </summary>
    public class CloudTreesPusher
    {
        /// <summary>
        /// Lets WritePartialTrees find the changesets merged into a given changeset, so their
        /// stored trees can serve as sources of copied items.
        /// </summary>
        public interface IMergeSourceCsetsFinder
        {
            /// <summary>
            /// May return null, which callers treat the same as an empty list.
            /// </summary>
            IList<long> GetMergeSourcesToCsetId(long mergeDstCsetId);
        }

        /// <summary>
        /// Private, so instances come only from Build, which also attaches the children cache.
        /// </summary>
        CloudTreesPusher(
            ICloudTreeWriter writer,
            ICloudTreeReader reader,
            Codice.CM.Data.ITransactionUsageUpdater transactionUsageUpdater)
        {
            mTreeWriter = writer;
            mTreeReader = reader;
            mTransactionUsageUpdater = transactionUsageUpdater;
        }

        public static CloudTreesPusher Build(
            ICloudTreeWriter writer,
            ICloudTreeReader reader,
            Codice.CM.Data.ITransactionUsageUpdater transactionUsageUpdater)
        {
            CloudTreesPusher result = new CloudTreesPusher(
                writer, reader, transactionUsageUpdater);
            // The children cache is set here rather than in the constructor, so mChildrenCache
            // exists only on instances made by Build.
            result.mChildrenCache = ChildrenItemsDiskCache.Build();
            return result;
        }

        /// <summary>
        /// Closes the children cache first, then the reader, then the writer.
        /// </summary>
        public void Close()
        {
            mChildrenCache.Close();
            mTreeReader.Close();
            mTreeWriter.Close();
        }

        /// <summary>
        /// Child items stored here are what the builders later read back, so this must run before
        /// WritePartialTrees for the same package.
        /// </summary>
        public void WriteChildren(IList packageChildren)
        {
            mTransactionUsageUpdater.UpdateTransactionUsage();

            mChildrenCache.WriteChildren(packageChildren);
        }

        /// <summary>
        /// Example: the batch holds A, B and C, where B's parent is A, C's parent is B, and A's
        /// parent P already has a stored tree. A is written as a partial tree against P's complete
        /// tree. A's full tree is then rebuilt and queued with B, and B's full tree is queued with
        /// C.
        /// </summary>
        public void WritePartialTrees(
            List<ChangesetInfo> csets,
            List<RevisionInfo> newRevs,
            IMergeSourceCsetsFinder mergeSrcFinder)
        {
            mTransactionUsageUpdater.UpdateTransactionUsage();

            CloudPushPartialTreesBuilder builder =
                CloudPushPartialTreesBuilder.Build(
                    newRevs, mChildrenCache);

            // Only roots come back: changesets whose parent is not in csets. Every other changeset
            // hangs under its parent's Children.
            List<ChangesetTreeNode> sortedChangesets = SortChangesets(csets);

            // Seeded before any tree is written, so directory revisions created by batch
            // changesets or by already-stored parents are never recorded as orphans.
            OrphanDirectoryRevisionsCache orphanDirsCache =
                BuildOrphanDirectoriesCacheWithExistingPartialTrees(
                    csets, sortedChangesets);

            ChangesetTreesQueue pendingChangesets = new ChangesetTreesQueue();

            foreach (ChangesetTreeNode cset in sortedChangesets)
            {
                // Merge sources are registered before the tree is calculated, so the builder can
                // take copied items from their trees.
                RegisterMergeSourcesForCopied(cset.Changeset, builder, mergeSrcFinder);

                Trees trees = WriteStartingChangesetTree(cset.Changeset, builder);

                // Each directory revision is attributed to the first written tree that contains
                // it; later registrations of the same revision are ignored.
                orphanDirsCache.RegisterRevisions(trees.Partial, cset.Changeset.ChangesetId);

                EnqueueChildrenChangesets(cset, trees, pendingChangesets);
            }

            // Runs only after every root is written, because queued children carry full trees
            // rebuilt from their parents' trees.
            WriteChildrenChangesetTrees(builder, orphanDirsCache, pendingChangesets);

            // Some recorded revisions belong to changesets that already have a stored tree, and
            // those are dropped before the mappings are written.
            FilterOrphanDirectoryRevisionsWithExistingPartialTrees(orphanDirsCache);

            WriteOrphanDirectoryMappings(orphanDirsCache);

            mTransactionUsageUpdater.UpdateTransactionUsage();
        }

        void RegisterMergeSourcesForCopied(
            ChangesetInfo changeset,
            CloudPushPartialTreesBuilder builder,
            IMergeSourceCsetsFinder mergeSrcFinder)
        {
            // A null finder, a null source list, and sources without a stored tree all leave the
            // builder unchanged.
            if (mergeSrcFinder == null)
                return;

            IList<long> mergeSources = mergeSrcFinder.GetMergeSourcesToCsetId(changeset.ChangesetId);
            if (mergeSources == null)
                return;

            foreach (long mergeSourceCsetId in mergeSources)
            {
                if (!mTreeReader.ExistsTree(mergeSourceCsetId))
                    continue;

                TreeNode tree = mTreeReader.ReadCompleteTree(mergeSourceCsetId);
                builder.RegisterPossibleBaseCommonChangesetForCopied(tree);
            }
        }

        /// <summary>
        /// When the parent has no stored tree, CompleteParent stays null and the whole tree is
        /// calculated from the root revision. That tree is already complete, which is why
        /// GetFullTree can later rebuild it without a parent.
        /// </summary>
        Trees WriteStartingChangesetTree(
            ChangesetInfo cset,
            CloudPushPartialTreesBuilder builder)
        {
            mTransactionUsageUpdater.UpdateTransactionUsage();

            Trees trees = new Trees();

            if (!mTreeReader.ExistsTree(cset.ParentId))
            {
                trees.Partial = builder.CalculateFullTree(cset.RootRevId);

                mTreeWriter.WriteFullTree(trees.Partial, cset.ChangesetId);
                return trees;
            }

            // The parent's complete tree is both the base for the partial tree and a candidate
            // source of copied items.
            trees.CompleteParent = mTreeReader.ReadCompleteTree(cset.ParentId);

            builder.RegisterPossibleBaseCommonChangesetForCopied(trees.CompleteParent);

            trees.Partial = builder.CalculatePartialTree(cset, trees.CompleteParent);

            mTreeWriter.WritePartialTree(trees.Partial, cset.ChangesetId, cset.ParentId);

            return trees;
        }

        /// <summary>
        /// The queue is first in, first out, so a child is always dequeued after its parent's tree
        /// has been written.
        /// </summary>
        void WriteChildrenChangesetTrees(
            CloudPushPartialTreesBuilder builder,
            OrphanDirectoryRevisionsCache orphanDirsCache,
            ChangesetTreesQueue pendingChangesets)
        {
            while (pendingChangesets.Count > 0)
            {
                mTransactionUsageUpdater.UpdateTransactionUsage();

                Trees trees = new Trees();
                // The parent's full tree comes out together with the changeset, because the queue
                // keeps both in step.
                ChangesetTreeNode cset = pendingChangesets.Dequeue(out trees.CompleteParent);

                ChangesetInfo changeset = cset.Changeset;
                trees.Partial = builder.CalculatePartialTree(changeset, trees.CompleteParent);

                mTreeWriter.WritePartialTree(trees.Partial, changeset.ChangesetId, changeset.ParentId);

                orphanDirsCache.RegisterRevisions(trees.Partial, changeset.ChangesetId);

                EnqueueChildrenChangesets(cset, trees, pendingChangesets);
            }
        }

        /// <summary>
        /// The full tree is rebuilt once per changeset and shared by all of its children; leaf
        /// changesets skip the rebuild.
        /// </summary>
        void EnqueueChildrenChangesets(ChangesetTreeNode cset, Trees trees, ChangesetTreesQueue pendingChangesets)
        {
            if (cset.Children.Count == 0)
                return;

            TreeNode fullTree = GetFullTree(trees.Partial, trees.CompleteParent, cset.Changeset.ChangesetId);

            foreach (ChangesetTreeNode child in cset.Children)
            {
                pendingChangesets.Enqueue(child, fullTree);
            }
        }

        /// <summary>
        /// The partial tree alone completes when it was written as a full tree. Otherwise the
        /// parent's complete tree fills in the missing parts, and its absence raises
        /// NotSupportedException.
        /// </summary>
        TreeNode GetFullTree(TreeNode partialTree, TreeNode fullParentTree, long csetId)
        {
            FullTreeBuilder treeBuilder = FullTreeBuilder.Build(partialTree, null);

            if (treeBuilder.IsCompleted)
                return treeBuilder.Tree;

            if (fullParentTree == null)
                throw new NotSupportedException(
                    string.Format("Full parent tree is needed for {0}", csetId));

            treeBuilder.AddCompleteParentTree(fullParentTree);
            return treeBuilder.Tree;
        }

        List<ChangesetTreeNode> SortChangesets(List<ChangesetInfo> csets)
        {
            // In the sorted list, each node can only have a parent on this same list.
            // If the parent is not on it, then it means that it exists somewhere else,
            // already on the pushed bunch or not pushed at all yet.
            // In the two first cases, the changeset can be torn into a partial changeset and pushed.
            // In the last case, it should not happen, because GetRevisionsPackage::Query::Changesets
            // should not load them

            Dictionary<long, ChangesetTreeNode> csetsById =
                new Dictionary<long, ChangesetTreeNode>();

            // Dictionary.Add throws ArgumentException if two changesets in csets have the same
            // ChangesetId.
            foreach (ChangesetInfo cset in csets)
                csetsById.Add(cset.ChangesetId, new ChangesetTreeNode(cset));

            List<ChangesetTreeNode> rootNodes = new List<ChangesetTreeNode>();

            foreach (ChangesetInfo cset in csets)
            {
                // A changeset is a root when its parent is outside the batch. Children keep the
                // order they have in csets.
                if (!csetsById.ContainsKey(cset.ParentId))
                {
                    rootNodes.Add(csetsById[cset.ChangesetId]);
                    continue;
                }

                csetsById[cset.ParentId].Children.Add(csetsById[cset.ChangesetId]);
            }

            return rootNodes;
        }

        /// <summary>
        /// Only root parents need the ExistsTree check, because every other parent is itself in
        /// csets and was registered by the first loop.
        /// </summary>
        OrphanDirectoryRevisionsCache BuildOrphanDirectoriesCacheWithExistingPartialTrees(
            List<ChangesetInfo> csets,
            List<ChangesetTreeNode> sortedCsets)
        {
            OrphanDirectoryRevisionsCache cache = new OrphanDirectoryRevisionsCache();

            foreach (ChangesetInfo cset in csets)
            {
                cache.RegisterExistingPartialTree(cset.ChangesetId);
            }

            foreach (ChangesetTreeNode cset in sortedCsets)
            {
                if (!mTreeReader.ExistsTree(cset.Changeset.ParentId))
                    continue;

                cache.RegisterExistingPartialTree(cset.Changeset.ParentId);
            }

            return cache;
        }

        /// <summary>
        /// Works on a copy of the changeset ids, so removing entries inside the loop is allowed.
        /// The uint id widens to long for ExistsTree.
        /// </summary>
        void FilterOrphanDirectoryRevisionsWithExistingPartialTrees(OrphanDirectoryRevisionsCache cache)
        {
            List<uint> existingChangesets = cache.GetChangesetsWithOrphanRevisions();

            foreach (uint cset in existingChangesets)
            {
                if (!mTreeReader.ExistsTree(cset))
                    continue;

                cache.FilterExistingPartialTree(cset);
            }
        }

        /// <summary>
        /// Each mapping pairs a directory revision id with the changeset whose written tree first
        /// contained it.
        /// </summary>
        void WriteOrphanDirectoryMappings(OrphanDirectoryRevisionsCache cache)
        {
            IEnumerable<KeyValuePair<uint, uint>> mappings =
                cache.GetOrphanDirectoryRevisionMappings();

            foreach (KeyValuePair<uint, uint> mapping in mappings)
            {
                mTreeWriter.WriteOrphanDirectoryRevisions(mapping.Key, mapping.Value);
            }
        }

        /// <summary>
        /// Node of the changeset forest built by SortChangesets.
        /// </summary>
        class ChangesetTreeNode
        {
            internal ChangesetInfo Changeset;
            internal List<ChangesetTreeNode> Children = new List<ChangesetTreeNode>();

            internal ChangesetTreeNode(ChangesetInfo cset)
            {
                Changeset = cset;
            }
        }

        /// <summary>
        /// CompleteParent is null when a changeset was written as a full tree.
        /// </summary>
        class Trees
        {
            internal TreeNode Partial;
            internal TreeNode CompleteParent;
        }

        /// <summary>
        /// Two parallel queues that Enqueue and Dequeue keep aligned, so each changeset comes out
        /// with the full tree of its parent.
        /// </summary>
        class ChangesetTreesQueue
        {
            internal int Count { get { return mChangesets.Count; } }

            internal void Enqueue(ChangesetTreeNode cset, TreeNode parent)
            {
                mChangesets.Enqueue(cset);
                mFullParentTrees.Enqueue(parent);
            }

            internal ChangesetTreeNode Dequeue(out TreeNode parent)
            {
                parent = mFullParentTrees.Dequeue();
                return mChangesets.Dequeue();
            }

            Queue<TreeNode> mFullParentTrees = new Queue<TreeNode>();
            Queue<ChangesetTreeNode> mChangesets = new Queue<ChangesetTreeNode>();
        }

        ICloudTreeWriter mTreeWriter;
        ICloudTreeReader mTreeReader;

        readonly Codice.CM.Data.ITransactionUsageUpdater mTransactionUsageUpdater;

        /// <summary>
        /// Assigned by Build, not by the constructor.
        /// </summary>
        ChildrenItemsDiskCache mChildrenCache;
    }
}
