/*
 * Offers two helpers over the Node tree. Sort moves each child lying fully inside a sibling
 * container into that container, drops children that straddle a container boundary, and orders the
 * rest by start offset; it does this for every node that has children. GetDeclarationList flattens
 * the tree into a pre-order list without the root.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    internal class DeclarationsSorter
    {
        internal static void Sort(Node root)
        {
            Visitor.VisitContainerNodes(root, SortByOffset);
        }

        internal static List<Node> GetDeclarationList(Node root)
        {
            List<Node> declarations = new List<Node>();

            // Pre-order, so parents come before their children.
            Visitor.VisitDeclarations(root, delegate(Node node)
                {
                    declarations.Add(node);
                });

            // The root is the first node the visitor reports and is not a declaration of its own.
            declarations.Remove(root);

            return declarations;
        }

        static List<Node> GetContainerNodeList(Node node)
        {
            List<Node> containers = new List<Node>();

            foreach (Node n in node.Children)
            {
                // A child counts as a container only if its cursor kind is in
                // ClangTree.ContainerKinds.
                if (!ClangTree.ContainerKinds.Contains(n.CursorKind))
                    continue;

                containers.Add(n);
            }

            return containers;
        }

        /// <summary>
        /// VisitContainerNodes runs this before recursing into the updated child list, so children
        /// moved into a container are sorted when that container is visited.
        /// </summary>
        static void SortByOffset(Node node)
        {
            // Iterates over a copy because node.Children is modified inside the loop.
            List<Node> declarations = new List<Node>(node.Children);
            List<Node> containers = GetContainerNodeList(node);

            foreach (Node child in declarations)
            {
                foreach (Node container in containers)
                {
                    if (child == container)
                        continue;

                    // Bounds are inclusive. With a container at [10, 50], a child at [20, 30] is
                    // moved into it, while a child at [40, 60] only starts inside it and is
                    // removed.
                    bool isStartInContainer = child.Start <= container.End && child.Start >= container.Start;
                    bool isEndInContainer = child.End <= container.End && child.End >= container.Start;

                    // If both limits are included, it will be child of the container.
                    if (isStartInContainer && isEndInContainer)
                    {
                        node.Children.Remove(child);
                        container.Children.Add(child);
                        // A child moves into the first container that fully holds it.
                        break;
                    }

                    // if only one is included, it will be delete from tree, and saved as unknown
                    if (isStartInContainer || isEndInContainer)
                    {
                        // A straddling child that itself holds this container as a child is kept.
                        if (!child.Children.Contains(container))
                            node.Children.Remove(child);
                    }
                }
            }

            // Children sorted ascending according it start offset
            node.Children.Sort(delegate(Node left, Node right)
                {
                    return left.Start.CompareTo(right.Start);
                });
        }
    }
}
