/*
 * Server-side nodes for changed trees. TreeChangedNode adds GetNodeToProcess, which returns the
 * node itself. TreeMovedNode links a move's source and destination through mMoveReference and
 * keeps a server TreeNode on each side. The loaded node is always stored on the source and the
 * result node on the destination, whichever half the call is made on.
 */
using System;
using System.Diagnostics;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    [Serializable]
    [DebuggerDisplay("Name={Name}, Status={Status}, CO={CheckedOut}, ItemId={ItemId}")]
    public class TreeChangedNode : ChangedNode
    {
        public TreeChangedNode(
            string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base(name, revInfo, status)
        {
        }

        public virtual TreeChangedNode GetNodeToProcess()
        {
            return this;
        }
    }

    [Serializable]
    public class TreeMovedNode : TreeChangedNode, Common.Serialization.MovedReferencesBuilder.IMovedNode
    {
        public TreeMovedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base(name, revInfo, status)
        {}

        public void SetLoadedNode(TreeNode loadedNode)
        {
            // Stores on the source half. When this node is not MovedSrc and no reference is set,
            // nothing is stored.
            TreeMovedNode source = GetSource();

            if (source == null)
                return;

            source.mServerNode = loadedNode;
        }

        public TreeNode GetLoadedNode()
        {
            TreeMovedNode source = GetSource();

            if (source == null)
                return null;

            return source.mServerNode;
        }

        public void SetResultNode(TreeNode resultNode)
        {
            // Unlike SetLoadedNode, there is no null check here.
            GetDestination().mServerNode = resultNode;
        }

        public TreeNode GetResultNode()
        {
            return GetDestination().mServerNode;
        }

        public void SetMoveReference(
            Common.Serialization.MovedReferencesBuilder.IMovedNode reference)
        {
            // A reference that is not a TreeMovedNode is stored as null.
            mMoveReference = reference as TreeMovedNode;
        }

        public TreeMovedNode GetSource()
        {
            // A MovedSrc node is its own source; for any other status the linked node is returned.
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

        public override TreeChangedNode GetNodeToProcess()
        {
            // A moved node hands processing to its linked counterpart, so a source yields its
            // destination and the other way round. The result is null when no link was set.
            return mMoveReference;
        }

        TreeNode mServerNode;
        TreeMovedNode mMoveReference;
    }
}
