/*
 * Equality comparer that treats two change nodes as equal only when they are the same object,
 * ignoring any overridden Equals or GetHashCode.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class TreeChangedNodeReferenceComparer : IEqualityComparer<TreeChangedNode>
    {
        public static readonly TreeChangedNodeReferenceComparer Default =
            new TreeChangedNodeReferenceComparer();

        public bool Equals(TreeChangedNode x, TreeChangedNode y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(TreeChangedNode obj)
        {
            // RuntimeHelpers.GetHashCode returns the identity-based hash even when the type
            // overrides GetHashCode, which keeps it consistent with ReferenceEquals.
            return RuntimeHelpers
               .GetHashCode(obj);
        }
    }
}
