/*
 * Declares the contract for querying and updating a workspace's local tree. It resolves paths to
 * tree nodes, mount points, items, loaded changesets, xlinks and transformer rules, and it records
 * node moves, protections, loaded revisions and changes trees. IWorkspaceTreeHandler extends the
 * four finder interfaces, so one object serves item, mount, changeset and node lookups. A separate
 * checker interface takes Add, Delete and Move on cm paths for a single mount and ends with Close.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using System;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Mount;
using Codice.Client.Commands.TransformerRule;
using Codice.Client.Commands.Tree;

namespace Codice.Client.Commands
{
    /// <summary>
    /// Offers two node lookups: one by workspace and path with a recurse flag, one by path alone.
    /// </summary>
    public interface IWorkspaceWkNodeFinder
    {
        WorkspaceTreeNode GetWorkspaceTree(
            WorkspaceInfo wkInfo, string path, bool bRecurse);

        WorkspaceTreeNode GetWorkspaceTree(string path);
    }

    /// <summary>
    /// Items are identified by an untyped object id together with a mount, given as either a
    /// MountPointId or a MountPointWithPath.
    /// </summary>
    public interface IWorkspaceItemFinder
    {
        bool IsValidCmPathForItem(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            string itemCmPath,
            object itemId);

        string GetItemCmPath(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            object itemId);

        /// <summary>
        /// Batch form of IsItemLoadedOnMountId: takes a list of ids and returns a list of bools.
        /// </summary>
        List<bool> AreItemsLoadedOnMountId(
           WorkspaceInfo wkInfo,
           MountPointId mountId,
           List<object> itemIds);

        bool IsItemLoadedOnMountId(
          WorkspaceInfo wkInfo,
          MountPointId mountId,
          object itemId);

        bool IsItemLoaded(
          WorkspaceInfo wkInfo,
          MountPointWithPath mount,
          object itemId);

        void InvalidateItemFinder(
            WorkspaceInfo wkInfo);

        bool IsItemUnderFolder(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string itemCmPath,
            object itemId,
            object folderId);
    }

    /// <summary>
    /// Finds a mount by id, workspace path, cm path, or repository given as RepositoryInfo or
    /// RepositorySpec.
    /// </summary>
    public interface IWorkspaceMountFinder
    {
        MountPointWithPath GetMountPointFromId(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            bool bFailIfDoesntExist);

        MountPointWithPath GetMountPointFromPath(string path);

        MountPointWithPath GetMountPointFromCmPath(
            WorkspaceInfo wkInfo, string path);

        IList<MountPointWithPath> GetMountPointsParentsOfFromRootToBottom(
            WorkspaceInfo wkInfo,
            string cmPath);

        MountPointWithPath GetMountPointFromRep(
            WorkspaceInfo wkInfo, RepositoryInfo repInfo);

        MountPointWithPath GetMountPointFromRep(
            WorkspaceInfo wkInfo, RepositorySpec repSpec);
    }

    /// <summary>
    /// Returns a changeset id as long, either for the whole workspace or for one mount.
    /// </summary>
    public interface IWorkspaceLoadedChangesetFinder
    {
        long GetLoadedChangeset(
            WorkspaceInfo wkInfo);

        long GetLoadedChangeset(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount);
    }

    /// <summary>
    /// Adds node updates, change trees, xlinks, transformer rules and reader locking on top of the
    /// four finder interfaces. A caller that needs only lookups can therefore depend on one
    /// narrower finder.
    /// </summary>
    public interface IWorkspaceTreeHandler :
        IWorkspaceItemFinder,
        IWorkspaceMountFinder,
        IWorkspaceLoadedChangesetFinder,
        IWorkspaceWkNodeFinder
    {
        RepositoryInfo GetRepositoryFromPath(string path);

        WorkspaceTreeNode WkGetWorkspaceTreeNode(string path);

        WorkspaceTreeNode[] WkGetWorkspaceTreeNodes(
            string[] paths);

        void UpdateNode(WorkspaceInfo wkInfo, WorkspaceTreeNode wkNode);

        void UpdateNodeInWorkspaceTreeAndChangedTree(
            WorkspaceInfo wkInfo,
            WorkspaceTreeNode wkNode);

        void UpdateFsProtectionInWorkspaceTreeAndChangedTree(
            WorkspaceInfo wkInfo,
            string path,
            int fsProtection);

        void Move(WorkspaceInfo wkInfo,
            string oldPath,
            string newPath);

        WorkspaceTreeNode GetWorkspaceContentForItem(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            long itemId);

        long GetWorkspaceContentCount(
            WorkspaceInfo wkInfo, string path);

        void DeleteWorkspaceRevisions(
            WorkspaceInfo wkInfo, IList paths);

        IList WkGetCheckedOutRevisions(WorkspaceInfo wkInfo);

        string[] GetItemLastPath(
            RepositoryInfo repInfo, WorkspaceInfo wkInfo, long[] itemIds);

        IList GetWorkspaceStatus(
            WorkspaceInfo wkInfo, bool bSelector);

        IList GetRepositoriesFromWorkspace(WorkspaceInfo wkInfo);

        void SaveTree(WorkspaceInfo wkInfo);

        TreeChangedNode GetChangesTree(WorkspaceInfo wkInfo);

        /// <summary>
        /// Takes several paths and a bRecursive flag; the out list ignoredErrors hands back
        /// ItemError entries and goes with bIgnoreErrors.
        /// </summary>
        TreeChangedNode GetChangesTreeForPaths(
            WorkspaceInfo wkInfo,
            string[] paths,
            bool bRecursive,
            bool bIgnoreErrors,
            out List<ItemError> ignoredErrors);

        TreeChangedNode GetChangedNodeForPath(WorkspaceInfo wkInfo, string path);

        BranchInfo GetWorkingBranch(string path);

        BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo,
            MountPointWithPath mount);

        BranchInfo TryGetWorkingBranch(string path);

        BranchInfo TryGetWorkingBranch(
            WorkspaceInfo wkInfo, MountPointWithPath mount);

        void UpdateLoadedChangeset(WorkspaceInfo wkInfo, long csetId);

        void UpdateAppliedTransformerRules(
            WorkspaceInfo wkInfo,
            IList<ExtendedTransformerRule> rules);

        void OverrideLoadedDirectoryRevisions(
            WorkspaceInfo wkInfo,
            List<MountPoint> mounts,
            List<TreeNode> trees,
            bool bPreserveCheckouts);

        long GetLoadedBranchIdBasedOnChanges(WorkspaceInfo wkInfo);

        bool HasChanges(WorkspaceInfo wkInfo);

        WorkspaceXlinkList GetWorkspaceXlinks(WorkspaceInfo wkInfo);

        IList<ExtendedTransformerRule> GetTransformerRules(WorkspaceInfo wkInfo);

        /// <summary>
        /// Returns a cm path and hands back the matching WorkspaceXlink through the out parameter.
        /// </summary>
        string GetPartialXlinkedCmPath(
            string wksPath,
            Xlink xlink,
            out WorkspaceXlink wkXlink);

        ClientXlink GetXlinkForPath(string wkPath);

        ClientXlink GetXlinkForPath(
            WorkspaceInfo wkInfo, string wkPath);

        ClientXlink GetXlinkForMountPointId(
            WorkspaceInfo wkInfo, MountPointId mountId);

        IMountPointResolver GetMountPointResolver(
            WorkspaceInfo wkInfo);

        /// <summary>
        /// Instead of a workspace, this overload takes explicit mount points and transformer rules.
        /// </summary>
        IMountPointResolver GetMountPointResolver(
            IList<MountPointWithPath> mountPoints,
            IList<ExtendedTransformerRule> transfomerRules);

        string GetMountPointRootPathFromPath(WorkspaceInfo wkInfo,
            string wkPath);

        string GetMountPointRelativeOriginalCmPath(WorkspaceInfo wkInfo,
            string cmPath);

        IDictionary GetLoadedItems(WorkspaceInfo wkInfo,
            MountPointWithPath mount);

        void CleanWorkspaceForNewRepository(
            WorkspaceInfo wkInfo,
            RepositoryInfo newRepInfo,
            TreeNode newRepRoot);

        WktreeNodeStatus GetWorkspaceTreeNodeStatus(WorkspaceInfo wkInfo,
            string wkPath);

        /// <summary>
        /// Returns the item id as an object, the same untyped id that IWorkspaceItemFinder takes,
        /// and returns its mount through mountId.
        /// </summary>
        object GetItemIdWithMountPointIdFromPath(
            WorkspaceInfo wkInfo,
            string wkPath,
            out MountPointId mountId);

        IWorkspaceTreeOperationsChecker GetWorkspaceTreeOperationsChecker(
            WorkspaceInfo wkInfo, MountPointWithPath mount);

        void SetAsGameUIWorkspace(WorkspaceInfo wkInfo);

        bool IsGameUIWorkspace(WorkspaceInfo wkInfo);

        void AcquireReaderLock(WorkspaceInfo wkInfo);

        /// <summary>
        /// Declared between AcquireReaderLock and ReleaseReaderLock, which take the same
        /// WorkspaceInfo; unlike GetChangesTree, its name marks it as unsafe.
        /// </summary>
        TreeChangedNode UnsafeGetInternalChangesTree(WorkspaceInfo wkInfo);

        void ReleaseReaderLock(WorkspaceInfo wkInfo);
    }

    /// <summary>
    /// Combines path lookup and in-use checks from the merge code with Add, Delete and Move on cm
    /// paths; Close ends its use.
    /// </summary>
    public interface IWorkspaceTreeOperationsChecker :
        MergePathResolver.IPathFinder,
        ConflictPath.ICheckPathInUse
    {
        void Add(string cmPath, RevisionInfo revInfo, Xlink xlink, int itemfsprot);

        void Delete(string cmPath);

        void Move(string srcCmPath, string dstCmPath);

        void Close();
    }

    /// <summary>
    /// Private is 0, so no bit mask can detect it; test status == Private. Other states combine,
    /// for example Checkedout | Moved is 1 + 16 = 17.
    /// </summary>
    [System.Flags()]
    public enum WktreeNodeStatus
    {
        Private = 0,
        Checkedout = 1,
        ContainsChanges = 2,
        Checkedin = 4,
        Ignored = 8,
        Moved = 16
    }
}
