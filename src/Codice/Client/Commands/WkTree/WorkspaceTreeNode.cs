/*
 * A plain mutable node of a workspace tree holding a name, revision, repository, local file info
 * and file-system protection, with parent and child links and the bVisited and bMarkedAsRemoved
 * flags; AddWorkspaceTreeNode pairs a root path with its root node.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands.WkTree
{
    public class WorkspaceTreeNode
    {
        public bool HasChildren 
        { 
            // False both when Children is null and when it is empty.
            get { return (Children != null) && (Children.Count > 0); } 
        }

        public string Name;
        public RevisionInfo RevInfo;
        public RepositorySpec RepSpec;

        public FileLocalInfo LocalInfo;
        public int ItemFsProtection = -1;

        public WorkspaceTreeNode Parent;
        public IList<WorkspaceTreeNode> Children;

        public bool bVisited;
        public bool bMarkedAsRemoved;
    }

    public class AddWorkspaceTreeNode
    {
        public AddWorkspaceTreeNode(string rootPath, WorkspaceTreeNode rootNode)
        {
            RootPath = rootPath;
            Node = rootNode;
        }

        public string RootPath;
        public WorkspaceTreeNode Node;
    }
}
