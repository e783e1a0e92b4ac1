using Codice.CM.Common;
using System;
using System.Collections.Generic;

namespace Codice.CM.Server
{
    /// <summary>
    /// Builds a parent/child tree from a flat changeset list and records which changesets have no
    /// children.
    /// </summary>
    public class ChangesetTreeBuilder
    {
        public static ChangesetTreeNode BuildTree(IList<ChangesetInfo> changesets)
        {
            ChangesetTreeBuilder builder = new ChangesetTreeBuilder(changesets);
            return builder.BuildTree();

        }

        public ChangesetTreeBuilder(IList<ChangesetInfo> changesets)
        {
            this.mChangesets = changesets;
        }

        public ChangesetTreeNode BuildTree()
        {
            // Null or empty input returns null and leaves the caches unset, so GetHeadChangesets
            // then returns null.
            if (mChangesets == null || mChangesets.Count == 0)
                return null;

            mChangesetCache = new Dictionary<long, ChangesetInfo>();
            mTreeCache = new Dictionary<long, ChangesetTreeNode>();
            foreach (ChangesetInfo cset in mChangesets)
            {
                ChangesetTreeNode node = BuildChangesetTreeNodeFromInfo(cset);

                // Duplicate ids are rejected before adding, since Dictionary.Add would otherwise
                // throw a less descriptive error.
                if (mTreeCache.ContainsKey(cset.ChangesetId))
                    throw new Exception("There are serveral changesets with the same changeset id");

                mTreeCache.Add(cset.ChangesetId, node);
                mChangesetCache.Add(cset.ChangesetId, cset);
            }

            ChangesetTreeNode firstRoot = null;
            // Parents are linked in a second pass so a child may appear in the list before its
            // parent.
            foreach (ChangesetTreeNode node in mTreeCache.Values)
            {
                ChangesetTreeNode parent;
                firstRoot = HandleTreeRootNodes(firstRoot, node, out parent);

                if (parent == null)
                    continue;

                AddChild(parent, node);
            }

            mHeadChangesets = new List<ChangesetInfo>();
            foreach (var node in mTreeCache.Values)
            {
                // Any changeset with no children counts as a head, including a lone root.
                if (node.Children != null)
                    continue;

                mHeadChangesets.Add(mChangesetCache[node.ChangesetId]);
            }

            return firstRoot;
        }

        public IList<ChangesetInfo> GetHeadChangesets()
        {
            return mHeadChangesets;
        }

        public bool ContainsChangeset(long csetNumber)
        {
            if (mChangesetCache == null)
                return false;

            return mChangesetCache.ContainsKey(csetNumber);
        }

        public ChangesetTreeNode GetChangesetTreeNode(long csetNumber)
        {
            if (mTreeCache == null)
                return null;

            if (!mTreeCache.ContainsKey(csetNumber))
                return null;

            return mTreeCache[csetNumber];
        }

        /// <summary>
        /// A node whose parent is not in the list becomes the first root if none exists yet; later
        /// orphans are attached under that first root so the result is a single tree.
        /// </summary>
        ChangesetTreeNode HandleTreeRootNodes(ChangesetTreeNode firstRoot, ChangesetTreeNode csetTreeNode, out ChangesetTreeNode parent)
        {
            if (mTreeCache.TryGetValue(csetTreeNode.ParentId, out parent))
                return firstRoot;

            if (firstRoot == null)
                return csetTreeNode;

            parent = firstRoot;
            return firstRoot;
        }

        void AddChild(ChangesetTreeNode parent, ChangesetTreeNode child)
        {
            if (parent.Children == null)
                parent.Children = new System.Collections.ArrayList();

            parent.Children.Add(child);
            child.Parent = parent;
        }

        private static ChangesetTreeNode BuildChangesetTreeNodeFromInfo(ChangesetInfo cset)
        {
            return new ChangesetTreeNode(cset);
        }

        private Dictionary<long, ChangesetInfo> mChangesetCache = null;
        private Dictionary<long, ChangesetTreeNode> mTreeCache = null;
        private IList<ChangesetInfo> mChangesets = null;
        private IList<ChangesetInfo> mHeadChangesets = null;
    }
}
