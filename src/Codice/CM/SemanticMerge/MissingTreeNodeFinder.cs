/*
 * Finds which nodes of one tree are absent from another along the path to a given declaration. It
 * uses parent, position and node caches built from the source tree on first use.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    class MissingTreeNodeFinder
    {
        public MissingTreeNodeFinder(Tree.TreeNode fromTree)
        {
            mFromTree = fromTree;
        }

        /// <summary>
        /// Convenience overload that builds a fresh TreeNodeFinder over toTree on every call.
        /// </summary>
        public List<Tree.TreeNode> GetMissingNodes(
            Tree.TreeNode toTree,
            long declarationId,
            out long commonNodeDeclarationId,
            out int position)
        {
            TreeNodeFinder toNodeFinder = new TreeNodeFinder(toTree);

            return GetMissingNodes(toNodeFinder,
                declarationId, out commonNodeDeclarationId, out position);
        }

        /// <summary>
        /// Walks up from declarationId through cached parents until it reaches a node present in
        /// the target. For D inside C inside B inside A, with only A present, it collects D, C, B,
        /// sets the common id to A and position to B's position, and returns B, C, D reversed so
        /// the outermost comes first. A node already present yields null with itself as common; an
        /// id unknown to the source tree yields an empty list with common id -1.
        /// </summary>
        internal List<Tree.TreeNode> GetMissingNodes(
            TreeNodeFinder toNodeFinder,
            long declarationId,
            out long commonNodeDeclarationId,
            out int position)
        {
            if (toNodeFinder.ContainsNode(declarationId))
            {
                commonNodeDeclarationId = declarationId;
                position = 0;
                return null;
            }

            Initialized();

            var ret = new List<Tree.TreeNode>();

            commonNodeDeclarationId = NULL_DECLARATION_ID;
            position = 0;

            if (!mFromNodesCache.ContainsKey(declarationId))
                return ret;

            long curDeclarationId = declarationId;

            while (curDeclarationId != NULL_DECLARATION_ID)
            {
                ret.Add(GetFromNodeByDeclarationId(curDeclarationId));

                position = mFromParentNodeCache.GetPosition(curDeclarationId);

                curDeclarationId = mFromParentNodeCache.GetParentId(curDeclarationId);

                // Reaching the root with no present ancestor returns the nodes in bottom-up order
                // and leaves the common id at -1.
                if (curDeclarationId == NULL_DECLARATION_ID)
                    return ret;

                if (toNodeFinder.ContainsNode(curDeclarationId))
                {
                    commonNodeDeclarationId = curDeclarationId;

                    ret.Reverse();

                    return ret;
                }
            }

            return ret;
        }

        Tree.TreeNode GetFromNodeByDeclarationId(long declarationId)
        {
            Tree.TreeNode node;

            if (mFromNodesCache.TryGetValue(declarationId, out node))
                return node;

            return null;
        }

        /// <summary>
        /// Builds both caches once; mFromParentNodeCache doubles as the initialized flag.
        /// </summary>
        void Initialized()
        {
            if (mFromParentNodeCache != null)
                return;

            mFromParentNodeCache = ParentNodeCache.BuildFilledParentNodeCache(
                mFromTree, out mFromNodesCache);
        }

        const long NULL_DECLARATION_ID = -1;

        Dictionary<long, Tree.TreeNode> mFromNodesCache = null;
        ParentNodeCache mFromParentNodeCache = null;
        Tree.TreeNode mFromTree;
    }
}
