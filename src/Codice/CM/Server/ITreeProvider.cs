/*
 * Returns the TreeNode for a given revision id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public interface ITreeProvider
    {
        TreeNode GetTreeForRevision(long revId);
    }
}
