/*
 * Server implementation of the SerializedTreeChangedNode creator interface: it builds a
 * TreeChangedNode for plain changes and a TreeMovedNode for moves, so that deserialized trees get
 * the server node types.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    public class ServerTreeNodeCreator : SerializedTreeChangedNode.ITreeChangedNodeCreator
    {
        public ChangedNode CreateTreeChangedNode(
            string name, RevisionInfo revInfo, TreeNodeStatus status)
        {
            return new TreeChangedNode(name, revInfo, status);
        }

        public ChangedNode CreateTreeMovedNode(
            string name, RevisionInfo revInfo, TreeNodeStatus status)
        {
            return new TreeMovedNode(name, revInfo, status);
        }
    }
}
