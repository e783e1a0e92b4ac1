/*
 * Rebuilds a full tree from a partial tree in which some subtrees are ReferenceTreeNode
 * placeholders that carry only a revision id. Build replaces each reference the
 * ReferenceTreeNodeResolver can resolve. Each reference it cannot resolve is recorded as pending,
 * keyed by revision id together with the node it must be reattached under. Callers then feed
 * parent trees through AddPartialParentTree or AddCompleteParentTree, and matching nodes found
 * there are grafted in. The tree is finished once no reference is pending.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

namespace Codice.CM.Server.Cloud
{
    public class FullTreeBuilder
    {
        /// <summary>
        /// Tree is only fully resolved when this is true.
        /// </summary>
        public bool IsCompleted { get { return mReferences.Count == 0; } }

        public TreeNode Tree { get { return mTree; } }

        /// <summary>
        /// A reference that is still unresolved, with the node it was removed from; Parent is null
        /// when the reference was the root.
        /// </summary>
        class PendingReference
        {
            internal PendingReference(ReferenceTreeNode reference, TreeNode parent)
            {
                Reference = reference;
                Parent = parent;
            }

            internal readonly ReferenceTreeNode Reference;
            internal readonly TreeNode Parent;
        }

        /// <summary>
        /// There are three cases. A root that is not a reference is kept and its inner references
        /// are processed. A root reference that the resolver can resolve becomes the tree as
        /// returned, and its children are not scanned here. An unresolved root reference leaves
        /// Tree null with one pending entry whose parent is null. A null resolver is accepted and
        /// simply leaves every reference pending.
        /// </summary>
        public static FullTreeBuilder Build(
             TreeNode partialTree, ReferenceTreeNodeResolver referenceResolver)
        {
            FullTreeBuilder builder;

            if (!ReferenceTreeNode.IsReference(partialTree))
            {
                builder = new FullTreeBuilder(partialTree, referenceResolver);
                builder.ProcessReferencesInside(partialTree);
                return builder;
            }

            // root reference
            ReferenceTreeNode reference = (ReferenceTreeNode)partialTree;

            TreeNode resolvedNode;
            if (referenceResolver != null && referenceResolver.TryResolveReference(
                    reference, out resolvedNode))
            {
                builder = new FullTreeBuilder(resolvedNode, referenceResolver);
                return builder;
            }

            builder = new FullTreeBuilder(null, referenceResolver);
            builder.mReferences.Add(
                reference.RevId, new PendingReference(reference, parent: null));
            return builder;
        }

        /// <summary>
        /// A parent whose root is itself a reference has no real nodes to match, so it is ignored.
        /// </summary>
        public void AddPartialParentTree(TreeNode parentTree)
        {
            if (ReferenceTreeNode.IsReference(parentTree))
                return;

            AddParentTree(parentTree, bIsCompletedParent: false);
        }

        /// <summary>
        /// A complete parent must satisfy every pending reference; otherwise it throws
        /// NotSupportedException naming that parent's root revision id and changeset.
        /// </summary>
        public void AddCompleteParentTree(TreeNode parentTree)
        {
            AddParentTree(parentTree, bIsCompletedParent: true);

            if (IsCompleted)
                return;

            throw new NotSupportedException(string.Format(
                "The tree is not completed after add a complete parent " +
                "(root rev id {0} cset {1}",
                parentTree.RevInfo.Id,
                parentTree.RevInfo.Changeset));
        }

        FullTreeBuilder(TreeNode tree, ReferenceTreeNodeResolver referenceResolver)
        {
            mTree = tree;
            mReferenceResolver = referenceResolver;
        }

        /// <summary>
        /// Walks the parent tree breadth-first, skipping nodes without RevInfo and reference nodes.
        /// A node whose revision id is pending is grafted, and the walk does not descend below it.
        /// The walk stops as soon as nothing is pending.
        /// </summary>
        void AddParentTree(TreeNode parentTree, bool bIsCompletedParent)
        {
            if (IsCompleted)
                return;

            Queue<TreeNode> remainingNodes = new Queue<TreeNode>();
            remainingNodes.Enqueue(parentTree);

            while (remainingNodes.Count > 0)
            {
                TreeNode node = remainingNodes.Dequeue();

                if (node.RevInfo == null)
                    continue;

                if (ReferenceTreeNode.IsReference(node))
                    continue;

                if (mReferences.ContainsKey(node.RevInfo.Id))
                {
                    FixReference(node);

                    // Complete parents are already updated
                    if (!bIsCompletedParent)
                        ProcessReferencesInside(node);

                    if (IsCompleted)
                        return;

                    continue;
                }

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    remainingNodes.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// The parent tree's node object itself is renamed and attached, not a copy of it. Example:
        /// a pending entry for revision 42 under folder F, met at a node with RevInfo.Id 42, gets
        /// the reference's name and protection and is added under F. For a root reference the node
        /// simply becomes Tree.
        /// </summary>
        void FixReference(TreeNode node)
        {
            PendingReference reference = mReferences[node.RevInfo.Id];
            mReferences.Remove(node.RevInfo.Id);

            if (reference.Parent == null)
            {
                mTree = node;
                return;
            }

            node.Name = reference.Reference.Name;
            node.ItemFSProtection = reference.Reference.ItemFSProtection;

            reference.Parent.AddChildWithoutChecks(node);
        }

        /// <summary>
        /// Scans subTree breadth-first. Each reference child is removed, then replaced by the
        /// resolver's node if the resolver has one, or else recorded as pending under its current
        /// parent. Walking indexes downward means RemoveChildAt(i) only moves children at higher
        /// indexes, which were already visited.
        /// </summary>
        void ProcessReferencesInside(TreeNode subTree)
        {
            if (!subTree.HasChildren)
                return;

            Queue<TreeNode> remainingNodes = new Queue<TreeNode>();
            remainingNodes.Enqueue(subTree);

            while (remainingNodes.Count > 0)
            {
                TreeNode node = remainingNodes.Dequeue();

                for (int i = node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode child = node.GetChild(i);

                    if (ReferenceTreeNode.IsReference(child))
                    {
                        ReferenceTreeNode referenceChild = (ReferenceTreeNode)child;

                        // mReferences holds one entry per revision id, so a second reference to an
                        // already pending revision stays in the tree untouched.
                        if (mReferences.ContainsKey(referenceChild.RevId))
                            continue;

                        node.RemoveChildAt(i);

                        TreeNode resolvedNode;
                        if (mReferenceResolver != null && mReferenceResolver.TryResolveReference(
                                referenceChild, out resolvedNode))
                        {
                            // Resolved nodes are not enqueued, so any references inside them are
                            // not processed in this pass.
                            node.AddChildWithoutChecks(resolvedNode);
                            continue;
                        }

                        mReferences.Add(referenceChild.RevId, new PendingReference(referenceChild, node));
                        continue;
                    }

                    if (child.HasChildren)
                        remainingNodes.Enqueue(child);
                }
            }
        }

        TreeNode mTree;
        readonly ReferenceTreeNodeResolver mReferenceResolver;
        /// <summary>
        /// Pending references by revision id; IsCompleted means this map is empty.
        /// </summary>
        Dictionary<long, PendingReference> mReferences = new Dictionary<long, PendingReference>();
    }
}
