/*
 * Edits merge trees in place: inserting, removing, replacing, renaming and moving nodes located by
 * declaration id. Most methods search the given result tree from its root with FindNode and then
 * change the parent's child list. The instance field tree is used only by the single-argument
 * FindNode. Lookups by id expect the node or parent to exist in the tree. MoveNode is the
 * exception: it throws NODE_NOT_FOUND_IN_TREE for a missing node and skips the removal when the
 * old parent is not found.
 */
using System;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    public class TreeOperations
    {
        /// <summary>
        /// Set through SetTree; read only by FindNode(long), which returns null while it is unset.
        /// </summary>
        Codice.Tree.TreeNode mTree;
        public static int GetPosition(TreeNode parentNode, TreeNode node)
        {
            // A parent with no child list reports position 0, while a node missing from an
            // existing list throws.
            if (parentNode.Children == null)
                return 0;

            int position = parentNode.Children.IndexOf(node);

            if (position == -1) throw new Exception();

            return position;
        }

        public static TreeNode Clone(TreeNode tree)
        {
            // Deep copy: each declaration is cloned through DeclarationCloner and the children are
            // cloned recursively, in order.
            TreeNode currentNode = new TreeNode(
                DeclarationCloner.Clone(tree.Declaration));

            if (!tree.HasChildren)
                return currentNode;

            foreach (TreeNode child in tree.Children)
            {
                currentNode.AddChild(Clone(child));
            }

            return currentNode;
        }

        public void AddNode(
            TreeNode node,
            TreeNode parentNode,
            int position)
        {
            parentNode.AddChild(node, position);
        }

        public TreeNode FindNode(TreeNode parent, long nodeId)
        {
            if (parent.Declaration.Id == nodeId)
                return parent;

            if (!parent.HasChildren)
                return null;

            foreach (TreeNode child in parent.Children)
            {
                // Child lists may hold null entries, which are skipped.
                if (child == null)
                    continue;

                TreeNode childNode = FindNode(child, nodeId);

                if (childNode != null)
                    return childNode;
            }

            return null;
        }

        internal void SetTree(TreeNode tree)
        {
            mTree = tree;
        }

        internal TreeNode FindNode(long nodeId)
        {
            if (mTree == null)
                return null;

            return FindNode(mTree, nodeId);
        }

        internal void AddNodeCompletingMissingPositionsIfNeeded(
            TreeNode node,
            long parentId,
            int position,
            TreeNode result)
        {
            TreeNode nodeParent = FindNode(result, Convert.ToInt64(parentId));
            nodeParent.AddChildCompletingMissingPositionsIfNeeded(node, position);
        }

        internal void RemoveNode(
            long nodeId,
            long parentId,
            TreeNode result)
        {
            TreeNode foundParentNode = FindNode(
                result, Convert.ToInt64(parentId));

            TreeNode foundNode = FindNode(result, Convert.ToInt64(nodeId));
            foundParentNode.RemoveChild(foundNode);
        }

        internal void ReplaceNode(
            Codice.Tree.TreeNode node,
            long parentId, int position,
            long baseNodeId,
            Codice.Tree.TreeNode result)
        {
            TreeNode foundParentNode = FindNode(
                result, Convert.ToInt64(parentId));

            TreeNode baseNode = FindNode(
                result, Convert.ToInt64(baseNodeId));

            // --------------------------------------
            // Copy Children of baseNode to new node
            // for not losing them when deleting from tree
            if (baseNode.HasChildren)
                node.AddChildren(baseNode.Children);

            foundParentNode.RemoveChild(baseNode);
            // Removal comes first, so position is applied to the child list without the base node.
            foundParentNode.AddChild(node, position);
        }

        internal void ReplaceDeclaration(
            Declaration baseDeclaration,
            Declaration declaration,
            Codice.Tree.TreeNode result)
        {
            TreeNode foundNode = FindNode(
                result, Convert.ToInt64(baseDeclaration.Id));

            // The found node's identifier is kept only when it differs from the base
            // declaration's, meaning it was renamed in the result; that name is restored after the
            // new declaration is set.
            string currentIdentifier = string.Empty;
            if (baseDeclaration.Identifier != foundNode.Declaration.Identifier)
            {
                currentIdentifier = foundNode.Declaration.Identifier;
            }

            foundNode.SetDeclaration(declaration);

            if(currentIdentifier==string.Empty)
                return;

            foundNode.Declaration.SetIdentifier(currentIdentifier);
        }

        internal void MoveNode(
            string currentIdentifier,
            TreeNode parent,
            int position,
            long baseNodeId,
            long baseParentId,
            MovedType movedType,
            Codice.Tree.TreeNode result)
        {
            // Inserts with plain AddChild; MoveNodeCompletingMissingPositionsIfNeeded uses the
            // completing variant instead.
            MoveNode(currentIdentifier, parent, position,
                baseNodeId, baseParentId, movedType, result, false);
        }

        internal void MoveNodeCompletingMissingPositionsIfNeeded(
            string currentIdentifier,
            long parentId, int position,
            long baseNodeId,
            long baseParentId,
            MovedType movedType,
            Codice.Tree.TreeNode result)
        {
            TreeNode foundParentNode = FindNode(
                result, Convert.ToInt64(parentId));

            MoveNode(currentIdentifier, foundParentNode, position,
                baseNodeId, baseParentId, movedType, result, true);
        }

        internal TreeNode AddMissingNode(
            TreeNode missingNode,
            TreeNode parent,
            int position)
        {
            // Only the node itself is copied: the clone's children are cleared, and the clone is
            // returned so callers can add children to it.
            TreeNode missingNodeClone = Clone(missingNode);

            missingNodeClone.ClearChildren();

            parent.AddChild(missingNodeClone, position);

            return missingNodeClone;
        }

        void MoveNode(
            string currentIdentifier,
            TreeNode parent,
            int position,
            long baseNodeId,
            long baseParentId,
            MovedType movedType,
            Codice.Tree.TreeNode result,
            bool bCompletingMissingPositionsIfNeeded)
        {
            TreeNode foundNode = FindNode(
                result, Convert.ToInt64(baseNodeId));

            if (foundNode == null)
                throw new Exception("NODE_NOT_FOUND_IN_TREE");

            // A rename is applied even when the node does not change place.
            if (MovedTypesOperator.ContainsAny(movedType, MovedType.Renamed))
                foundNode.Declaration.SetIdentifier(currentIdentifier);

            // Unless movedType carries a position or parent change, the work ends after the
            // rename.
            if (!MovedTypesOperator.ContainsAny(
                movedType, MovedType.PositionChanged | MovedType.ParentChanged))
                return;

            TreeNode parentNode = FindNode(
                result, Convert.ToInt64(baseParentId));

            // The node is detached from its base parent before insertion, so position counts
            // within a list that no longer holds it; if the base parent is not in the result tree,
            // no removal happens.
            if(parentNode != null)
                parentNode.RemoveChild(foundNode);

            if (bCompletingMissingPositionsIfNeeded)
            {
                // Chosen through bCompletingMissingPositionsIfNeeded, which only
                // MoveNodeCompletingMissingPositionsIfNeeded sets to true.
                parent.AddChildCompletingMissingPositionsIfNeeded(
                    foundNode, position);
            }
            else
            {
                parent.AddChild(foundNode, position);
            }
        }
    }
}
