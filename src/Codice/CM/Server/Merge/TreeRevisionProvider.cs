/*
 * Supplies the changeset tree for a repository revision by querying the data layer obtained from
 * DataQueryFactory.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.CM.Data;

namespace Codice.CM.Server.Merge
{
    public class TreeRevisionProvider : ITreeRevisionProvider
    {
        public TreeNode GetTreeForRevision(RepId repId, long revId)
        {
            return DataQueryFactory.Get().GetChangesetTreeForRevision(repId, revId);
        }
    }
}
