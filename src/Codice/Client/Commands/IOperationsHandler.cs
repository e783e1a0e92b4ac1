/*
 * Declares the workspace operations contract: adding, checking out, removing, moving, copying,
 * checking in and shelving items, along with merge-link bookkeeping, xlink edits, locks, expansion
 * rules and timestamps. Calls are keyed by workspace paths, by a WorkspaceInfo, or by a mount with
 * an item id. Each of the four option enums is a set of bit flags that callers OR together and
 * pass to the matching Op method.
 */
using Codice.Client.Commands.CheckIn;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Mount;
using System.Collections.Generic;

namespace Codice.Client.Commands
{
    /// <summary>
    /// Bits combine: SkipLock | IgnoreFailed is 1 + 4 = 5, and None (0) sets no option.
    /// </summary>
    [System.Flags()]
    public enum OpCheckoutOptions
    {
        None = 0,
        SkipLock = 1,
        SkipUnderModifiableXlinkCheck = 2,
        IgnoreFailed = 4
    }

    /// <summary>
    /// The bit values differ from OpCheckoutOptions: here IgnoreFailed is 2, not 4, so casting one
    /// enum to the other changes meaning.
    /// </summary>
    [System.Flags()]
    public enum OpAddOptions
    {
        None = 0,
        SkipUnderModifiableXlinkCheck = 1,
        IgnoreFailed = 2
    }

    [System.Flags()]
    public enum OpRemoveOptions
    {
        None = 0,
        SkipUnderModifiableXlinkCheck = 1,
    }

    [System.Flags()]
    public enum OpMoveOptions
    {
        None = 0,
        SkipUnderModifiableXlinkCheck = 1,
    }

    public interface IOperationsHandler
    {
        WkAddResult AddItem(
            List<AddInfo> info,
            OpAddOptions options);

        void OpCleanMergeLinks(WorkspaceInfo wkInfo);

        /// <summary>
        /// OpCheckIn and OpShelve take the same CheckinOperationData and return the same
        /// WkCheckInResult type, so one data object serves either call.
        /// </summary>
        WkCheckInResult OpCheckIn(CheckinOperationData ciData);

        WkCheckInResult OpShelve(CheckinOperationData ciData);

        WkCheckoutResult OpCheckout(
            string[] paths, OpCheckoutOptions options);

        void OpRebaseCheckedOutItem(
            WorkspaceInfo wkInfo,
            RevisionInfo rebasedRevision,
            string path);

        void OpSetItemFsProtection(
            IList<string> paths,
            IList<int> fsProtections);

        MergeResult OpFindMergeFromToWorkspace(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource);

        MergeToResult OpMergeTo(
            MergeSource mergeSource,
            string comment);

        /// <summary>
        /// One overload returns the pending merge links of a single mount as an array. The other
        /// returns them for the workspace, grouped in a dictionary keyed by MountPoint.
        /// </summary>
        PendingMergeLink[] GetPendingMergesToCheckin(
            WorkspaceInfo wkInfo, MountPoint mount);

        IDictionary<MountPoint, IList<PendingMergeLink>>
        GetPendingMergesToCheckin(WorkspaceInfo wkInfo);

        PendingMergeLink GetInProgressMergeLink(
            WorkspaceInfo wkInfo, MountPoint mount);

        bool IsIncomingChangesInProgress(WorkspaceInfo wkInfo);

        IDictionary<MountPoint, PendingMergeLink> GetInProgressMergeLinks(
            WorkspaceInfo wkInfo);

        /// <summary>
        /// Mirrors GetPendingMergesToCheckin: a dictionary keyed by MountPoint for the workspace,
        /// or a List for one mount.
        /// </summary>
        IDictionary<MountPoint, IList<PendingMergeLink>>
        GetAllPendingMergeLinks(WorkspaceInfo wkInfo);

        List<PendingMergeLink> GetAllPendingMergeLinks(
            WorkspaceInfo wkInfo, MountPoint mount);

        void UpdateCheckoutBranch(
            WorkspaceInfo wkInfo, BranchInfo targetBranch);

        void OpRemove(string[] paths, OpRemoveOptions options);

        void OpMove(
            string srcpath, string dstpath, OpMoveOptions options);

        void OpObliterate(string path, bool bCreateNewRev);

        void OpCopy(IList<WorkspaceTreeNode> copiedWkNodes);

        /// <summary>
        /// An item is addressed either by workspace path or by mount plus numeric item id.
        /// </summary>
        void OpChangeRevisionType(string path,
            Codice.CM.Common.EnumRevisionType revType);

        void OpChangeRevisionType(WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            long itemId,
            Codice.CM.Common.EnumRevisionType revType);

        void OpUnloadItem(string path);

        void OpMoveWithoutCreatingChanges(string srcpath, string dstpath);

        WkTriggerResult CreateXlink(
            string path, ClientXlink xlink, int itemFsProtection);

        WkTriggerResult EditXlink(
            string path, ClientXlink xlink);

        WkTriggerResult EditXlinks(
            List<string> paths, List<ClientXlink> xlinks);

        void OpGenerateStructureChange(WorkspaceInfo wkInfo, string cmPath);

        void OpCleanStructureChanges(WorkspaceInfo wkInfo);

        void LockCopiedItems(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<RevisionInfo> revInfos);

        void UnLockItems(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<RevisionInfo> revInfos);

        void UnLockMountItems(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            IList<string> paths,
            IList<RevisionInfo> revInfos);

        void OpLoadItems(
            WorkspaceInfo wkInfo, IList<WorkspaceTreeNode> loadedNodes);

        /// <summary>
        /// Takes the same arguments as UpdateExpansionRulesWithoutCreatingChange, but this one
        /// returns a ClientXlink.
        /// </summary>
        Codice.Client.Commands.Xlinks.ClientXlink
        UpdateXlinkExpansionRules(
            string xlinkPath,
            IList<ExpansionRule> rules);

        void UpdateExpansionRulesWithoutCreatingChange(
            string xlinkPath,
            IList<ExpansionRule> rules);

        /// <summary>
        /// These merges are keyed by MountPointId, while the merge-link queries key by MountPoint,
        /// so callers moving data between them must map the keys.
        /// </summary>
        void OpCleanMerges(
            WorkspaceInfo wkInfo,
            Dictionary<MountPointId,
                List<PendingMergeLink>> merges);

        void UpdateLocalTimestamps(
            WorkspaceInfo wkInfo,
            List<FileWithContentUnchangedAndTimestampModified> fileTimestamps);
    }
}
