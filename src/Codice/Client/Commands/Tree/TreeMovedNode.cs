/*
 * A changed-tree node for a move, linked to its partner so either end can reach the other.
 * SetMoveReference stores the partner, or null if the partner is not a TreeMovedNode. GetSource
 * and GetDestination return this node when its status is MovedSrc or MovedDst respectively, and
 * the stored partner otherwise.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Tree
{
    [Serializable]
    public class TreeMovedNode : TreeChangedNode,
        MovedReferencesBuilder.IMovedNode
    {
        public TreeMovedNode(
            string name, RevisionInfo revInfo, TreeNodeStatus status) :
                base(name, revInfo, status)
        {
        }

        public void SetMoveReference(MovedReferencesBuilder.IMovedNode reference)
        {
            mMoveReference = reference as TreeMovedNode;
        }

        public TreeMovedNode GetSource()
        {
            if (Status == TreeNodeStatus.MovedSrc)
                return this;

            return mMoveReference;
        }

        public TreeMovedNode GetDestination()
        {
            if (Status == TreeNodeStatus.MovedDst)
                return this;

            return mMoveReference;
        }

        TreeMovedNode mMoveReference;
    }
}
