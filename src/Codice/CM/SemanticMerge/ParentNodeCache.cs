/*
 * Caches, for each declaration id of a tree, its parent's id and its index among that parent's
 * children, so ancestor queries avoid walking the tree. The cache is filled lazily: a lookup that
 * misses triggers InitializeCache, which rebuilds every entry from the tree once and marks the
 * cache as filled. After that, a miss simply reports not found. Callers keep the cache in step
 * with edits through SetDeclarationParent and Remove, and Clear drops everything so the next miss
 * rebuilds from the tree. The root is stored with parent -1, which also ends every upward walk.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class ParentNodeCache
    {
        /// <summary>
        /// Keyed by declaration id; duplicated ids share one entry, holding whichever occurrence
        /// was visited last.
        /// </summary>
        readonly Dictionary<long, ParentPosition> mCache =
            new Dictionary<long, ParentPosition>();

        readonly TreeNode mTree;
        /// <summary>
        /// True once every node of the tree has been recorded; a miss after that means the id is
        /// absent.
        /// </summary>
        bool mbIsAllTreeCached;

        public ParentNodeCache(TreeNode tree)
        {
            mTree = tree;
        }

        /// <summary>
        /// Fills the parent cache and an id-to-node map in a single pass and returns the cache
        /// already marked as filled.
        /// </summary>
        public static ParentNodeCache BuildFilledParentNodeCache(
            TreeNode tree,
            out Dictionary<long, TreeNode> nodesByNodeIdCache)
        {
            ParentNodeCache result = new ParentNodeCache(tree);
            nodesByNodeIdCache = new Dictionary<long, TreeNode>();

            FillParentPlusNodeItemCaches(
                tree, -1, 0, result.mCache, nodesByNodeIdCache);

            result.mbIsAllTreeCached = true;
            return result;
        }

        public bool IsFilled { get { return mbIsAllTreeCached; } }

        public void InitializeCache()
        {
            if (mbIsAllTreeCached)
                return;

            // Clearing first drops any entries set by hand, so after this call the cache reflects
            // only the tree's current shape.
            mCache.Clear();

            FillParentItemCache(mTree, -1, 0);
            mbIsAllTreeCached = true;
        }

        /// <summary>
        /// Returns the ancestors strictly between the declaration and parentId, outermost first.
        /// Example: for X under P1 under P2 under P3, asking with P3 collects P1 then P2 and
        /// reverses them to [P2, P1]. Returns null when parentId is not an ancestor, including when
        /// it is -1.
        /// </summary>
        public IList<long> GetItemRelativeParents(long declarationId, long parentId)
        {
            List<long> parents = new List<long>();

            for (long current = GetParentId(declarationId);
                current != -1; current = GetParentId(current))
            {
                if (current.Equals(parentId))
                {
                    parents.Reverse();
                    return parents;
                }

                parents.Add(current);
            }

            return null;
        }

        /// <summary>
        /// A miss triggers at most one full fill; -1 means the id is unknown or is the root.
        /// </summary>
        internal long GetParentId(long declarationId)
        {
            ParentPosition position;
            if (mCache.TryGetValue(declarationId, out position))
            {
                return position.ParentId;
            }

            InitializeCache();

            if (mCache.TryGetValue(declarationId, out position))
                return position.ParentId;

            return -1;
        }

        internal int GetPosition(long declarationId)
        {
            ParentPosition position;
            if (mCache.TryGetValue(declarationId, out position))
                return position.Position;

            InitializeCache();

            if (mCache.TryGetValue(declarationId, out position))
                return position.Position;

            return -1;
        }

        internal bool IsNodeUnderFolder(
            long declarationId, long folderItemId)
        {
            // Only ancestors are checked, not the declaration itself, so a folder is never under
            // itself.
            for (long current = GetParentId(declarationId);
                current != -1; current = GetParentId(current))
            {
                if (current.Equals(folderItemId))
                    return true;
            }

            return false;
        }

        internal bool Contains(long nodeId)
        {
            if (mCache.ContainsKey(nodeId))
                return true;

            // Once filled, a miss is final and the tree is not walked again.
            if (mbIsAllTreeCached)
                return false;

            InitializeCache();
            return mCache.ContainsKey(nodeId);
        }

        internal void SetDeclarationParent(
            long declarationId, long parentId, int position)
        {
            // A self-parent entry would make upward walks loop forever, so it is ignored.
            if (declarationId.Equals(parentId))
                return;

            ParentPosition parent;
            if (mCache.TryGetValue(declarationId, out parent))
            {
                parent.Update(parentId, position);
                return;
            }

            mCache.Add(declarationId, new ParentPosition(parentId, position));
        }

        internal void Remove(long declarationId)
        {
            // Only this entry is removed; entries of its descendants stay and still point to it.
            mCache.Remove(declarationId);
        }

        internal void Clear()
        {
            mbIsAllTreeCached = false;
            mCache.Clear();
        }

        void FillParentItemCache(TreeNode node, long parentId, int position)
        {
            AddNodeParent(node, parentId, position, mCache);

            if (!node.HasChildren)
                return;

            for (int n = 0; n < node.Children.Count; n++)
            {
                // Null slots in a child list are skipped, while the other children keep their own
                // indexes as positions.
                if (node.Children[n] == null)
                    continue;

                FillParentItemCache(
                    node.Children[n], node.Declaration.Id, n);
            }
        }

        static void FillParentPlusNodeItemCaches(
            TreeNode node,
            long parentId,
            int position,
            Dictionary<long, ParentPosition> parentCache,
            Dictionary<long, TreeNode> nodeCache)
        {
            AddNodeParent(node, parentId, position, parentCache);

            // The first node seen for an id in pre-order wins; later nodes with the same id are
            // not stored.
            if (!nodeCache.ContainsKey(node.Declaration.Id))
                nodeCache[node.Declaration.Id] = node;

            if (!node.HasChildren)
                return;

            for (int n = 0; n < node.Children.Count; n++)
            {
                FillParentPlusNodeItemCaches(
                    node.Children[n],
                    node.Declaration.Id,
                    n,
                    parentCache,
                    nodeCache);
            }
        }

        static void AddNodeParent(
            TreeNode node,
            long parentId,
            int position,
            Dictionary<long, ParentPosition> parentCache)
        {
            // Same self-parent guard as in SetDeclarationParent.
            if (node.Declaration.Id.Equals(parentId))
                return;

            ParentPosition parentPosition;

            if (!parentCache.TryGetValue(node.Declaration.Id, out parentPosition))
            {
                parentCache.Add(node.Declaration.Id,
                    new ParentPosition(parentId, position));
                return;
            }

            // An existing entry is rewritten only when its parent or position changed.
            if (IsSameParent(parentId, parentPosition.ParentId) &&
                IsSamePosition(position, parentPosition.Position))
                return;

            parentPosition.Update(parentId, position);
        }

        static bool IsSameParent(long parent1, long parent2)
        {
            return parent1 == parent2;
        }

        static bool IsSamePosition(int position1, int position2)
        {
            return position1 == position2;
        }

        /// <summary>
        /// Mutable, so an entry can be updated in place without replacing the dictionary value.
        /// </summary>
        class ParentPosition
        {
            internal long ParentId { get; private set; }
            internal int Position { get; private set; }

            internal ParentPosition(long parentId, int position)
            {
                ParentId = parentId;
                Position = position;
            }

            internal void Update(long parentId, int position)
            {
                ParentId = parentId;
                Position = position;
            }
        }
    }
}
