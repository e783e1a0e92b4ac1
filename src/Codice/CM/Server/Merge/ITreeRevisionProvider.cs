/*
 * Returns the TreeNode for a revision id within a repository.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public interface ITreeRevisionProvider
    {
        TreeNode GetTreeForRevision(RepId repId, long revId);
    }
}
