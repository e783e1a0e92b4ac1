/*
 * Provides two recursive pre-order walks over Node trees. VisitContainerNodes calls the action
 * only on nodes that have children; VisitDeclarations calls it on every node, the root included.
 * Both iterate the child list after the action returns, so the walk follows any changes the action
 * made to that node's children.
 */
using System;
using System.Linq;

namespace Codice.CM.SemanticMerge
{
    internal class Visitor
    {
        internal static void VisitContainerNodes(Node node, Action<Node> action)
        {
            if (!node.Children.Any())
                return;

            action.Invoke(node);

            foreach (Node child in node.Children)
            {
                VisitContainerNodes(child, action);
            }
        }

        internal static void VisitDeclarations(Node root, Action<Node> action)
        {
            action.Invoke(root);

            foreach (Node n in root.Children)
            {
                VisitDeclarations(n, action);
            }
        }
    }
}
