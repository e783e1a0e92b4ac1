/*
 * Returns a revision's tree within a repository, with the item id also given.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal interface IMergeTreeRevisionProvider
    {
        TreeNode GetTreeForRevision(RepId repId, long revId, long itemId);
    }
}
