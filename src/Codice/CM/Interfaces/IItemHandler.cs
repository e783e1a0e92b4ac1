/*
 * Declares the repository item calls: revision metadata, content read and written per segment,
 * check-in of a changed tree, history, queries, changeset lookup, merge calculation, annotate,
 * archiving, changeset trees with optional cloaking, diffs, merge links, locking and revision
 * merges. Most methods take a RepId first to pick the repository. The exceptions are the methods
 * that take a merge source, GetAnnotate, which takes a RevisionInfo, and GetLockRule, which takes
 * a repository name. Single and batch forms sit side by side, such as GetRevisionInfo with
 * GetRevisionsInfo and GetObjectData with GetObjectsData.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.CM.Interfaces
{
    public interface IItemHandler
    {
        RevisionInfo GetRevisionInfo(
            RepId repId, long revisionId);

        RevisionInfoArray GetRevisionsInfo(
            RepId repId, List<long> revisionIds);

        /// <summary>
        /// Content is addressed by object id, EnumDataType and a ulong segment, and SetObjectData
        /// writes with the same three keys.
        /// </summary>
        DataPacket GetObjectData(
            RepId repId, long objId, EnumDataType dataType, ulong segment);

        /// <summary>
        /// This batch form takes ids, types and segments as separate collections and returns one
        /// DataPacket for the whole request, not one per object.
        /// </summary>
        DataPacket GetObjectsData(
            RepId repId, LongArray revIds, EnumDataType[] types,
            ULongArray segments);

        void SetObjectData(
            RepId repId, long objId, BaseObjectDataInfo data, ulong segment);

        /// <summary>
        /// This is the batch counterpart of SetObjectData: the objId and segment names are
        /// singular, but each parameter is a collection.
        /// </summary>
        void SetObjectsData(
            RepId repId, LongArray objId,
            BaseObjectDataInfo[] data, ULongArray segment);

        void RemoveFilesData(RepId repId, LongArray objIds);

        ChildItem[] GetRevisionChildren(
            RepId repId, long directoryRevisionId);

        /// <summary>
        /// This returns an array of CheckinException rather than a CheckInResult, and takes a
        /// TryCheckinSource where CheckIn takes a CheckinSource.
        /// </summary>
        CheckinException[] TryCheckIn(
            RepId repId, long brId, SerializedTreeChangedNode changedTree,
            TryCheckinSource tryCiSource);

        CheckInResult CheckIn(
            RepId repId, long brId, SerializedTreeChangedNode changedTree,
            CheckinSource ciSource);

        /// <summary>
        /// This overload checks in from a root revision id instead of a serialized changed tree.
        /// </summary>
        CheckInResult CheckIn(
            RepId repId, long brId, long rootRevId, CheckinSource ciSource);

        void Obliterate(RepId repId, LongArray itemIds);

        HistoryBase[] GetRevisionHistory(
            RepId repId, long itemId);

        HistoryBase[] GetRevisionTree(
            RepId repId, long itemId);

        ItemInfo GetItemInfo(
            RepId repId, long itemId);

        string[] GetLastItemNames(RepId repId, LongArray itemIds);

        void ChangeRevisionType(
            RepId repId, long itemId, EnumRevisionType type);

        /// <summary>
        /// Both bounds are UTC ticks as long, as in GetBranchExplorer; the result is typed only as
        /// object.
        /// </summary>
        object GetReleaseDiagramInfo(
            RepId repId, long utcStartTicks, long utcEndTicks, int stage);

        BranchExplorerData GetBranchExplorer(
            RepId repId, long utcStartTicks, long utcEndTicks);

        /// <summary>
        /// One overload takes a single query for one repository; the other takes arrays of RepIds
        /// and Query values and returns an object array.
        /// </summary>
        object ExecuteSimpleQuery(RepId repId, Query query);

        object[] ExecuteSimpleQuery(RepIdArray repIds, Query[] queries);

        object ExecuteQuery(
            RepId repId, string query);

        RevisionInfo ResolveRevSpec(RepId repId, RevSpec spec);

        void UpdateObject(RepId repId, RepObjectInfo repObjInfo);
        /// <summary>
        /// A changeset is looked up by number or by Guid; GetChangesetsInfo likewise has a
        /// List&lt;long&gt; form and an IList&lt;Guid&gt; form.
        /// </summary>
        ChangesetInfo GetChangesetInfo(RepId repId, long csNumber);
        List<ChangesetInfo> GetChangesetsInfo(
            RepId repId, List<long> csNumbers);
        ChangesetInfo GetChangesetInfo(RepId repId, Guid csGuid);
        /// <summary>
        /// This takes a SerializedMergeSource, while InternalCalculateMergeToForXlink takes a plain
        /// MergeSource and returns a CalculateMergeResult instead of a MergeResult.
        /// </summary>
        MergeResult CalculateMerge(SerializedMergeSource mergeSource);
        CalculateMergeResult InternalCalculateMergeToForXlink(
            MergeSource mergeSource);
        MergeToResult MergeTo(
            SerializedMergeSource mergeSource, String comment);

        AnnotateNode GetAnnotate(RevisionInfo revInfo);
        /// <summary>
        /// Where GetAnnotate takes a RevisionInfo, the branch and changeset variants take a branch
        /// or changeset id plus the item and revision ids.
        /// </summary>
        AnnotateNode GetAnnotateGraphForBranchDifferences(
            RepId repId, long brId, long itemId, long revId);
        AnnotateNode GetAnnotateGraphForChangesetDifferences(
            RepId repId, long csetId, long itemId, long revId);

        /// <summary>
        /// Archiving and unarchiving take different inputs: ArchiveData takes segments, a volume
        /// Guid, a comment and a base file name, while UnarchiveData takes only revision ids.
        /// </summary>
        void ArchiveData(
            RepId repId, ArchiveSegment[] segments, Guid volume,
            string comment, string baseFileName);

        void UnarchiveData(RepId repId, LongArray revIds);

        ChangesetInfo GetFirstChangesetOnBranch(RepId repId, long brId);
        ChangesetInfo GetParentChangesetForBranch(RepId repId, long brId);
        ChangesetInfo GetLastChangesetOnBranch(RepId repId, long brId);

        /// <summary>
        /// Each tree call has a cloaked form that adds cloaked rules, a mount path and
        /// CloakedOptions. The branch variants return SerializedSelectorContent instead of
        /// SerializedTreeNode.
        /// </summary>
        SerializedTreeNode GetChangesetTree(
            RepId repId, long csetNumber, string cmpath, TreeOptions options);

        SerializedTreeNode GetChangesetCloakedTree(
            RepId repId, long csetNumber, string cmpath, 
            TreeOptions treeOptions, List<String> cloakedRules, string mountPath,
            CloakedOptions cloakedOptions);

        SerializedSelectorContent GetLastChangesetTreeOnBranch(
            RepId repId, long brId, string cmpath, TreeOptions options);

        SerializedSelectorContent GetLastChangesetCloakedTreeOnBranch(
            RepId repId, long brId, string cmpath, TreeOptions treeOptions, 
            List<String> cloakedRules, string mountPath, 
            CloakedOptions cloakedOptions);

        SerializedTreeNode GetChangesetTreeForRevision(
            RepId repId, long revId, TreeOptions options);

        SerializedTreeNode GetChangesetTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, TreeOptions options);

        SerializedTreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, string cmPath, TreeOptions treeOptions,
            List<String> cloakedRules, string mountPath, 
            CloakedOptions cloakedOptions);

        SerializedTreeNode GetPartialChangesetTree(
            RepId repId, long csetId);

        IList GetNewRepositoryIds(RepId repId, int size);

        /// <summary>
        /// Diff compares two changesets. DiffWithChanges also passes a changed tree for each side,
        /// and SubtreeDiff limits the comparison to a cmPath.
        /// </summary>
        DiffResult Diff(
            RepId repId, long srcCsetId, long dstCsetId, DiffModifiers flags);

        DiffResult DiffWithChanges(
            RepId repId, long srcCsetId, long dstCsetId,
            SerializedTreeChangedNode srcChangedTree,
            SerializedTreeChangedNode dstChangedTree,
            DiffModifiers flags);

        DiffResult SubtreeDiff(
            RepId repId, long srcCsetId, long dstCsetId, string cmPath,
            DiffModifiers flags);

        void MoveChangeset(RepId repId, long changesetId, long branchId);

        bool DeleteChangeset(RepId repId, long changesetId);

        /// <summary>
        /// Time here is ulong UTC ticks, as in GetMergeLinks, while GetBranchExplorer takes long
        /// ticks.
        /// </summary>
        void ResetRepositoryDateIfEmpty(RepId repId, ulong utcTimeTicks);

        IList<ChangesetInfo> GetChangesetsInfo(
            RepId repId, IList<Guid> csets);

        IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            RepId repId, long brId);

        /// <summary>
        /// This overload returns a list; the one below adds ChangesetWalkOptions and returns a
        /// ChangesetWalkResult instead.
        /// </summary>
        IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            RepId repId, IList<long> baseCsets,
            IList<long> heads);

        ChangesetWalkResult GetUnlinkedFromBaseChangesets(
                    RepId repId, IList<long> baseCsets,
            IList<long> heads, ChangesetWalkOptions options);

        IList<MergeLink> GetMergeLinks(
            RepId repId, ulong fromUtcTicks);

        SerializedTreeNode GetChangesetTreeForVirtualRevision(
            SerializedMergeSource mergeSource, long itemId);

        Guid[] GetObjectGuids(RepId repId, LongArray objIds);

        /// <summary>
        /// A lock rule is read by repository name but added by RepId, and AddLockRule passes a
        /// dryRun flag through.
        /// </summary>
        LockRule GetLockRule(string repname);
        void AddLockRule(RepId repId, string newRule, bool dryRun);

        /// <summary>
        /// The two lock calls differ only in their source type, while UnlockItems names the lock
        /// server explicitly together with the LockRepItem entries.
        /// </summary>
        void LockItems(RepId repId, LockRepSource lockSource);
        void LockExtendedItems(
            RepId repId, ExtendedLockRepSource lockSource);
        void UnlockItems(
            RepId repId, string lockServer, LockRepItem[] lockItems);

        SerializedRevisionMerges GetRevisionMerges(
            RepId repId, long objId, ObjectType type,
            MergeChangeType changeType);

    }
}
