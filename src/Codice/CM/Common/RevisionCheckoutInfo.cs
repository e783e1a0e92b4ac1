/*
 * Serializable record that groups a revision with its repository, workspace, workspace path and
 * branch, plus a flag for the current workspace.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class RevisionCheckoutInfo
    {
        public RepositorySpec repSpec;
        public RevisionInfo revInfo;
        public WorkspaceInfo wkInfo;
        public string wkPath;
        public BranchInfo brInfo;
        public bool bIsOnCurrentWorkspace;
    }
}
