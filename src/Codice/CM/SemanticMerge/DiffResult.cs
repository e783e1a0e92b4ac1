/*
 * Collects the outcome of a semantic diff as four lists of Difference objects: added, deleted,
 * modified and moved. Next to the deleted list it keeps an unfiltered index of every deleted node
 * and all its descendants, keyed by declaration id and holding each entry's parent id. A recorded
 * move removes the moved node's subtree from that index. As a result, IsDeleted and
 * GetRootOfDeleted only see declarations that were deleted and not moved elsewhere. The static
 * Create methods build the Difference subtypes without touching any list.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class DiffResult
    {
        public List<Difference> Added
        {
            get
            {
                return mAdded;
            }
        }

        public List<Difference> Deleted
        {
            get { return mDeleted; }
        }

        public List<Difference> Modified
        {
            get { return mModified; }
        }

        public List<Difference> Moved
        {
            get { return mMoved; }
        }

        /// <summary>
        /// Builds a new list on each call, in the order added, deleted, modified, moved; adding to
        /// it leaves the stored lists unchanged.
        /// </summary>
        public List<Difference> Differences
        {
            get
            {
                List<Difference> contents = new List<Difference>();
                contents.AddRange(mAdded);
                contents.AddRange(mDeleted);
                contents.AddRange(mModified);
                contents.AddRange(mMoved);
                return contents;
            }
        }

        public void AddAdded(Declaration declaration, long parentId, int position)
        {
            mAdded.Add(CreateDiffAdded(declaration, parentId, position));
        }

        public void AddDeleted(TreeNode node, long parentId, int position)
        {
            mDeleted.Add(CreateDiffDeleted(node.Declaration, parentId, position));
            AddUnfilteredDeleted(node, parentId);
        }

        public void AddModified(Declaration declaration, long parentId, int position, Declaration baseDeclaration)
        {
            mModified.Add(CreateDiffChanged(declaration, parentId, position, baseDeclaration));
        }

        public void AddMoved(
            MovedType movedType, TreeNode node, long parentId, int position,
            Declaration baseDeclaration, long baseParentId, int basePosition)
        {
            // A pure position move whose position equals the base position is dropped and leaves
            // the deleted index untouched.
            if (!IsMoved(movedType, position, basePosition))
                return;

            mMoved.Add(CreateDiffMoved(
                movedType, node.Declaration, parentId, position,
                baseDeclaration, baseParentId, basePosition));
            // The node exists on the destination side, so it and its descendants stop counting as
            // deleted.
            RemoveUnfilteredDeleted(node);
        }

        public static Difference CreateDiffAdded(
            Declaration declaration, long parentId, int position)
        {
            return new Difference(declaration, parentId, position, DifferenceType.Added);
        }

        public static Difference CreateDiffDeleted(
            Declaration declaration, long parentId, int position)
        {
            return new Difference(declaration, parentId, position, DifferenceType.Deleted);
        }

        public static DiffChanged CreateDiffChanged(
            Declaration declaration, long parentId, int position, Declaration baseDeclaration)
        {
            return new DiffChanged(declaration, parentId, position,
                DifferenceType.Changed, baseDeclaration);
        }

        public static DiffMoved CreateDiffMoved(
            MovedType movedType,
            Declaration declaration, long parentId, int position,
            Declaration baseDeclaration, long baseParentId, int basePosition)
        {
            return new DiffMoved(movedType, declaration, parentId, position,
                DifferenceType.Moved, baseDeclaration, baseParentId, basePosition);
        }

        /// <summary>
        /// Also empties the unfiltered deleted index, so IsDeleted answers false for everything
        /// afterwards.
        /// </summary>
        internal void CleanDifferences()
        {
            mAdded.Clear();
            mDeleted.Clear();
            mModified.Clear();
            mMoved.Clear();
            mUnfilteredDeleted.Clear();
        }

        internal bool IsDeleted(long declarationId)
        {
            return mUnfilteredDeleted.ContainsKey(declarationId);
        }

        /// <summary>
        /// Walks up parent ids while each id is still in the deleted index and returns the highest
        /// one found. Example: with class 10 (parent 1) and its method 11 (parent 10) deleted, 11
        /// leads to 10, whose parent 1 is not indexed, so 10 is returned. An id not in the index is
        /// returned as given.
        /// </summary>
        internal long GetRootOfDeleted(long declarationId)
        {
            TreeNodeWithParent unfilteredDeleted = null;

            long previousDeclarationId = declarationId;
            do
            {
                if (!mUnfilteredDeleted.TryGetValue(declarationId, out unfilteredDeleted))
                    return previousDeclarationId;

                previousDeclarationId = declarationId;
                declarationId = unfilteredDeleted.ParentId;

                // A node recorded as its own parent would loop forever, so the walk stops there.
                if (previousDeclarationId.Equals(declarationId))
                    return previousDeclarationId;
            }
            while (unfilteredDeleted != null);

            return declarationId;
        }

        void AddUnfilteredDeleted(TreeNode node, long parentId)
        {
            // The indexer overwrites an existing entry with the same id instead of throwing.
            mUnfilteredDeleted[node.Declaration.Id] =
                new TreeNodeWithParent(parentId, node);

            if (!node.HasChildren)
                return;

            // Children are recorded with this node's id as their parent, which is the link
            // GetRootOfDeleted follows upward.
            foreach (TreeNode child in node.Children)
            {
                AddUnfilteredDeleted(child, node.Declaration.Id);
            }
        }

        void RemoveUnfilteredDeleted(TreeNode node)
        {
            // Nothing indexed means nothing to remove, so the subtree walk is skipped; below, a
            // missing id is simply ignored by Dictionary.Remove.
            if (mUnfilteredDeleted.Count == 0)
                return;

            mUnfilteredDeleted.Remove(node.Declaration.Id);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                RemoveUnfilteredDeleted(child);
            }
        }

        /// <summary>
        /// Renamed or ParentChanged always count as a move; otherwise only a changed position does.
        /// Example: PositionChanged with position 3 and base position 3 returns false.
        /// </summary>
        bool IsMoved(MovedType movedType, int position, int basePosition)
        {
            if (MovedTypesOperator.ContainsAny(
                movedType, MovedType.Renamed | MovedType.ParentChanged))
                return true;

            return position != basePosition;
        }

        List<Difference> mAdded = new List<Difference>();
        List<Difference> mDeleted = new List<Difference>();
        List<Difference> mModified = new List<Difference>();
        List<Difference> mMoved = new List<Difference>();

        Dictionary<long, TreeNodeWithParent> mUnfilteredDeleted =
            new Dictionary<long, TreeNodeWithParent>();

        class TreeNodeWithParent
        {
            public TreeNode Node;
            public long ParentId;

            internal TreeNodeWithParent(long parentItemId, TreeNode node)
            {
                ParentId = parentItemId;
                Node = node;
            }
        }
    }
}
