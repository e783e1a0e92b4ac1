/*
 * Declares creating, deleting, renaming, listing, locating and relocating workspaces, with results
 * returned as WorkspaceInfo. CreateWorkspace reports through its out flag whether the workspace
 * already existed. GetWorkspaceInfo finds a workspace by name or by Guid, and GetWorkspaceFromPath
 * by path, with an optional bFetchOnDisk flag.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public interface IWorkspaceHandler
    {
        WorkspaceInfo CreateWorkspace(
            WorkspaceInfo info,
            bool bSetDefaultSelector,
            out bool wasExistingWorkspace);

        void DeleteWorkspace(
            WorkspaceInfo wkInfo,
            bool bKeepMetadata);

        WorkspaceInfo RenameWorkspace(
            WorkspaceInfo wkInfo, string newName);

        WorkspaceInfo[] GetWorkspaceList();

        WorkspaceInfo GetWorkspaceInfo(string workspacename);

        WorkspaceInfo GetWorkspaceInfo(Guid wkId);

        WorkspaceInfo GetWorkspaceFromPath(
            string path);

        WorkspaceInfo GetWorkspaceFromPath(
            string path,
            bool bFetchOnDisk);

        WorkspaceInfo ChangeWorkspaceLocation(
            WorkspaceInfo wkInfo, string newPath);
    }
}
