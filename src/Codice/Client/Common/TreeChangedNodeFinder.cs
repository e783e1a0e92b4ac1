/*
 * Finds nodes in a tree of changed nodes that match wanted paths by name rather than by object
 * identity. The wanted paths, given as one repository path or as workspace paths converted against
 * a base path, are first loaded into a trie of path parts. A breadth-first walk over the changed
 * tree then follows only children whose names exist at the matching trie level. Every changed node
 * reached where a wanted path ends is returned, so one path can yield several nodes.
 */
using Codice.Client.Commands.Tree;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public class TreeChangedNodeFinder
    {
        /// <summary>
        /// Linear scan of one level using Equals. Returns null for a null or childless parent or
        /// when nothing matches.
        /// </summary>
        public static TreeChangedNode GetChildByReference(
            TreeChangedNode parent, TreeChangedNode node)
        {
            if (parent == null || !parent.HasChildren)
                return null;

            foreach (TreeChangedNode child in parent.Children)
            {
                if (child.Equals(node))
                    return child;
            }

            return null;
        }

        public static IList<TreeChangedNode> GetAlternativesForCmPath(
            string cmPath, TreeChangedNode root)
        {
            // Null or empty input gives null, while a path that matches nothing gives an empty
            // list.
            if (root == null || string.IsNullOrEmpty(cmPath))
                return null;

            // Shortcut for the root path: the root node alone is the answer.
            if (cmPath == "/")
            {
                List<TreeChangedNode> resultForRoot = new List<TreeChangedNode>();
                resultForRoot.Add(root);
                return resultForRoot;
            }

            var pathsTree = new PathTreeNode();

            AddCmPath(cmPath, pathsTree);

            return GetAlternatives(pathsTree, root);
        }

        static IList<TreeChangedNode> GetAlternatives(
            PathTreeNode pathsTree, TreeChangedNode chgTree)
        {
            if (pathsTree == null)
                return null;

            List<TreeChangedNode> result = new List<TreeChangedNode>();

            // A leaf trie root means no wanted path has any part, so only the changed root can
            // match.
            if (pathsTree.IsLeaf)
            {
                // end of the path, we found the node
                result.Add(chgTree);
                return result;
            }

            // The changed root is also wanted when one path ends there while other paths go
            // deeper.
            if (pathsTree.IsPathEnd)
                result.Add(chgTree);

            // Each candidate pairs a changed node with the trie node at the same depth, so both
            // trees are walked in step.
            Queue<PathCandidate> openPaths = new Queue<PathCandidate>();

            openPaths.Enqueue(
                new PathCandidate(chgTree, pathsTree));

            while (openPaths.Count > 0)
            {
                ProcessCandidate(openPaths.Dequeue(), 
                    result, openPaths);
            }

            return result;
        }

        static void ProcessCandidate(
            PathCandidate candidate,
            List<TreeChangedNode> result,
            Queue<PathCandidate> openPaths)
        {
            if (!candidate.ChgNode.HasChildren)
                return;

            foreach (TreeChangedNode child in candidate.ChgNode.Children)
            {
                PathTreeNode pathNode;
                // A child whose name has no entry at this trie level is skipped together with its
                // whole subtree.
                if (!candidate.PathNode.IsInValidPath(child.Name, out pathNode))
                    continue;

                // we search node value-based (name), so we can find several conincidences

                if (pathNode.IsPathEnd)
                    result.Add(child);

                // No wanted path continues below this part, so this child's children are not
                // searched.
                if (pathNode.IsLeaf)
                    continue;

                openPaths.Enqueue(new PathCandidate(child, pathNode));
            }
        }

        public static IList<TreeChangedNode> GetAlternativesForWkPaths(
            IList<string> wkPaths, string wkBasePath, TreeChangedNode root)
        {
            if (root == null || wkPaths == null || wkPaths.Count == 0)
                return null;

            // All workspace paths share one trie, so common prefixes are walked only once.
            PathTreeNode pathsTree = BuildPathsTree(wkPaths, wkBasePath);

            return GetAlternatives(pathsTree, root);
        }

        static PathTreeNode BuildPathsTree(
            IList<string> wkPaths, string wkBasePath)
        {
            PathTreeNode pathsTree = new PathTreeNode();

            foreach (string wkPath in wkPaths)
            {
                var cmPath = WorkspacePath.ClientToCM(wkPath, wkBasePath);
                AddCmPath(cmPath, pathsTree);
            }

            return pathsTree;
        }

        static void AddCmPath(
            string cmPath, PathTreeNode tree)
        {
            // Empty entries are dropped, so leading, trailing or doubled slashes add no parts;
            // "/a//b/" gives [a, b].
            string[] cmElements = cmPath.Split(
                new char[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);

            PathTreeNode currentNode = tree;

            foreach (string element in cmElements)
            {
                currentNode = currentNode.AddChild(element);
            }

            // Marks the last part as wanted. A path with no parts flags the trie root itself.
            currentNode.IsPathEnd = true;
        }

        /// <summary>
        /// Queue entry pairing a changed-tree node with its position in the trie.
        /// </summary>
        class PathCandidate
        {
            internal PathCandidate(
                TreeChangedNode chgNode,
                PathTreeNode pathNode)
            {
                ChgNode = chgNode;
                PathNode = pathNode;
            }

            internal PathTreeNode PathNode;
            internal TreeChangedNode ChgNode;
        }

        /// <summary>
        /// Trie of wanted path parts; a node flagged as a path end marks the end of a wanted path.
        /// </summary>
        class PathTreeNode
        {
            internal PathTreeNode()
            {
            }

            /// <summary>
            /// Also true for a node that was created but never given children, which is how each
            /// path's last part starts.
            /// </summary>
            internal bool IsLeaf
            {
                get
                {
                    return mChildren == null || mChildren.Count == 0;
                }
            }

            internal PathTreeNode AddChild(string name)
            {
                if (mChildren == null)
                    mChildren = new Dictionary<string, PathTreeNode>(
                        PathHelper.GetPathComparer());

                PathTreeNode child;
                if (!mChildren.TryGetValue(name, out child))
                {
                    child = new PathTreeNode();
                    mChildren.Add(name, child);
                }

                return child;
            }

            /// <summary>
            /// False when this trie node has no children at all or none with this name.
            /// </summary>
            internal bool IsInValidPath(string name, out PathTreeNode childPathNode)
            {
                if (mChildren == null)
                {
                    childPathNode = null;
                    return false;
                }

                return mChildren.TryGetValue(name, out childPathNode);
            }

            internal bool IsPathEnd;

            Dictionary<string, PathTreeNode> mChildren;
        }
    }
}
