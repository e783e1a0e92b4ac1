/*
 * Prunes a tree of changed nodes bottom-up, removing each non-root node left with no children that
 * is not checked out and is in the normal state.
 */
using Codice.Client.Commands.Tree;

namespace Codice.CM.WorkspaceServer.Tree.Changes
{
    public class ChangedTreeCleaner
    {
        public void Clean(TreeChangedNode node)
        {
            if (node.HasChildren)
            {
                // Children are visited from last to first, so removing one does not shift those
                // still to visit.
                for (int i = node.ChildrenCount - 1; i >= 0; i--)
                {
                    Clean(node.GetChildAt(i));
                }
            }

            if (IsNodeNeeded(node))
                return;

            if (node.Parent == null)
                return;

            node.Parent.RemoveChild(node);
        }

        protected virtual bool IsNodeNeeded(TreeChangedNode node)
        {
            return node.HasChildren || node.CheckedOut || !node.Normal;
        }
    }
}
