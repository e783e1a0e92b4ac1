/*
 * Mutable result of a checkin: the resulting tree, the revision, child, item and move records
 * collected for it, and the id of the created changeset.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public class CheckinTreeResult
    {
        public TreeNode ResultTree;

        public List<RevisionInfo> RevisionInfos = new List<RevisionInfo>();

        public List<ChildItem> ChildrenItems = new List<ChildItem>();

        public List<ItemInfo> ItemInfos = new List<ItemInfo>();

        public List<MoveRealizationInfo> MoveRealizations = new List<MoveRealizationInfo>();

        public long CreatedChangesetId;
    }
}
