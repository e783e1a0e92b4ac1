/*
 * Records which changeset tree each directory revision first appears in, so that directory
 * revisions whose own changeset has no stored tree can be mapped to one that contains them.
 * Changesets registered as having existing trees are exempt from the start.
 * FilterExistingPartialTree removes them afterwards, using the per-changeset index of recorded
 * revisions. The surviving pairs of directory revision and tree changeset are the orphan mappings.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Server.Replication.Cloud
{
    public class OrphanDirectoryRevisionsCache
    {
        /// <summary>
        /// Breadth first over directories only. Reference nodes are skipped along with everything
        /// below them, and file children are never queued. The root node is registered whatever its
        /// type.
        /// </summary>
        public void RegisterRevisions(TreeNode partialTree, long treeCset)
        {
            Queue<TreeNode> queue = new Queue<TreeNode>();

            queue.Enqueue(partialTree);

            while (queue.Count > 0)
            {
                TreeNode node = queue.Dequeue();
                if (ReferenceTreeNode.IsReference(node))
                    continue;

                RegisterDirectoryRevision(
                    (uint)node.RevInfo.Id,
                    (uint)node.RevInfo.Changeset, //node revision changeset
                    (uint)treeCset);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    if (!child.IsDirectory())
                        continue;

                    queue.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Ids are stored as uint, so each long changeset id is truncated on the way in.
        /// Registering twice has no effect.
        /// </summary>
        public void RegisterExistingPartialTree(long changeset)
        {
            if (mExistingPartialChangesetTrees.ContainsKey((uint)changeset))
                return;

            mExistingPartialChangesetTrees.Add((uint)changeset, null);
        }

        public List<uint> GetChangesetsWithOrphanRevisions()
        {
            return new List<uint>(mRevisionsPerChangeset.Keys);
        }

        public IEnumerable<KeyValuePair<uint, uint>> GetOrphanDirectoryRevisionMappings()
        {
            return mRevisionsMapping;
        }

        public void FilterExistingPartialTree(uint changeset)
        {
            List<uint> revisions;
            if (!mRevisionsPerChangeset.TryGetValue(changeset, out revisions))
                return;

            mRevisionsPerChangeset.Remove(changeset);

            foreach (uint directoryRevId in revisions)
            {
                mRevisionsMapping.Remove(directoryRevId);
            }
        }

        /// <summary>
        /// Example: directory revision 7 created in changeset 40 first appears in the tree of
        /// changeset 50. That records 7→50 and 40→[7]. If 40 turns out to have a stored tree,
        /// FilterExistingPartialTree(40) removes both entries.
        /// </summary>
        void RegisterDirectoryRevision(uint dirRevId, uint revCset, uint treeCset)
        {
            if (mExistingPartialChangesetTrees.ContainsKey(revCset))
                return;

            if (mRevisionsMapping.ContainsKey(dirRevId))
                return;

            mRevisionsMapping.Add(dirRevId, treeCset);

            List<uint> revisionsInChangeset;
            if (!mRevisionsPerChangeset.TryGetValue(revCset, out revisionsInChangeset))
            {
                revisionsInChangeset = new List<uint>();
                mRevisionsPerChangeset.Add(revCset, revisionsInChangeset);
            }

            revisionsInChangeset.Add(dirRevId);
        }

        Dictionary<uint, List<uint>> mRevisionsPerChangeset =
            new Dictionary<uint, List<uint>>();

        Dictionary<uint, uint> mRevisionsMapping =
            new Dictionary<uint, uint>();

        /// <summary>
        /// Used as a set; the values are always null.
        /// </summary>
        Dictionary<uint, object> mExistingPartialChangesetTrees =
            new Dictionary<uint, object>();
    }
}
