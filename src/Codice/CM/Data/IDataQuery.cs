/*
 * Read side of the repository data layer. Most methods take a RepId and look up revisions, links,
 * changesets, labels, attributes, reviews, branches, merge links, replication sources and
 * changeset trees. The methods also hand out new object, changeset, shelve and security path ids,
 * and map between numeric object ids and GUIDs. The trigger methods and ExecuteRepositoriesQuery
 * take no RepId. Several results match the parameter types of the write interfaces:
 * GetRevisionMergeDatas feeds IBlockDataStore.SaveRevisionMerges, and GetMoveCandidates feeds
 * IDataStore.MoveChangeset.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public interface IDataQuery
    {
        /// <summary>
        /// Returns a ChildItem array, while the write side takes List&lt;ChildItem&gt; in
        /// IDataStore.UpdateChildItemsForRevId and IBlockDataStore.SaveChildItems.
        /// </summary>
        ChildItem[] GetRevisionChildren(
            RepId repId,
            long revisionId);

        /// <summary>
        /// Needs only the numeric id to report the object's type; GetObjectIdFromGuid is the
        /// reverse case and needs the type.
        /// </summary>
        ObjectType GetObjectType(
            RepId repId,
            long Id);

        List<RevisionInfo> GetRevisionInfos(
            RepId repId,
            List<long> revIds);

        /// <summary>
        /// Returns a single realization for one source, destination and link name, whereas
        /// FindLinkRealizations takes the same keys and returns a list.
        /// </summary>
        LinkRealizationInfo FindLinkRealization(
            RepId repId,
            long srcId,
            long dstId,
            string linkName);

        LinkRealizationInfo FindLinkRealizationInfoByObjectId(
            RepId repId,
            long objId);

        List<LinkRealizationInfo> FindLinkRealizations(
            RepId repId,
            long srcId,
            long dstId,
            string linkName);

        /// <summary>
        /// Takes no source id, only the destination and the link name.
        /// </summary>
        List<LinkRealizationInfo> FindLinkRealizationsToObj(
            RepId repId,
            long dstId,
            string lnkName);

        LinkInfo FindLinkById(
            RepId repId,
            long linkId);

        LinkInfo FindLinkByName(
            RepId repId,
            string linkName);

        ChangesetInfo FindChangesetByNumber(
            RepId repId,
            long csNumber);

        List<ChangesetInfo> FindChangesetsByNumber(
            RepId repId,
            ICollection<long> csNumbers);

        ChangesetInfo FindChangesetByObjectId(
            RepId repId,
            long objId);

        MarkerInfo FindMarkerByName(
            RepId repId,
            string markerName);

        MarkerInfo FindMarkerById(
            RepId repId,
            long markerId);

        /// <summary>
        /// Overloaded by name and by numeric id: a string argument selects this overload, a long
        /// the next one.
        /// </summary>
        AttributeInfo GetAttributeInfo(
            RepId repId,
            string attributeName);

        AttributeInfo GetAttributeInfo(
           RepId repId,
            long attributeId);

        AttributeRealizationInfo GetAttributeRealizationInfo(
            RepId repId,
            long attributeRealizationId);

        AttributeRealizationInfo FindAttributeRealizationForObject(
            RepId repId,
            long attributeId,
            long objectId);

        RepositoryUsageStats GetRepositoryUsage(
            RepId repId);

        /// <summary>
        /// This overload takes only object ids; the next one also narrows the lookup to one
        /// attribute name.
        /// </summary>
        List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            RepId repId,
            List<long> objectIds);

        List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            RepId repId,
            string attribute,
            List<long> objIds);

        /// <summary>
        /// Searches by attribute value strings instead of object ids.
        /// </summary>
        List<AttributeRealizationInfo> FindAttributeRealizationForValues(
            RepId repId,
            string attribute,
            List<string> values);

        List<string> GetValuesForAttribute(
            RepId repId,
            string attributeName);

        HistoryBase[] GetRevisionHistory(
            RepId repId,
            long itemId);

        ReviewInfo GetReviewInfo(
            RepId repId,
            long id);

        ReviewCommentInfo GetReviewCommentInfo(
            RepId repId,
            long id);

        CodeReviewCommentInfo GetCodeReviewCommentInfo(
            RepId repId,
            long id);

        BranchInfo GetBranchInfo(
            RepId repId,
            long brId);

        /// <summary>
        /// Takes both the branch name and the parent id.
        /// </summary>
        BranchInfo GetBranchByNameAndParent(
            RepId repId,
            string branchName,
            long parentId);

        List<MarkerInfo> GetMarkerList(RepId repId);

        bool IsBranchEmpty(
            RepId repId,
            long brId);

        List<BranchInfo> GetBranchInfoList(RepId repId);

        List<BranchInfo> GetChildBranches(
            RepId repId,
            long brId);

        List<LinkInfo> GetLinkList(RepId repId);

        ItemInfo GetItemInfo(
            RepId repId,
            long itemId);

        RevisionInfo GetRevisionInfoForItemAndChangeset(
            RepId repId,
            long itemId,
            long csetId);

        /// <summary>
        /// Takes an array of item ids and returns an array of names.
        /// </summary>
        string[] GetLastItemNames(
            RepId repId,
            long[] itemIds);

        /// <summary>
        /// Runs a query string supplied by the caller against one repository and returns a DataSet.
        /// ExecuteRepositoriesQuery takes no RepId.
        /// </summary>
        DataSet ExecuteRepositoryQuery(
            RepId repId,
            string query);

        DataSet ExecuteRepositoriesQuery(string query);

        SerializedBranchExplorerData GetReleaseDiagramInfo(
            RepId repId,
            DateTime start,
            DateTime end,
            int stage);

        ServerBranchExplorerData GetBranchExplorer(
            RepId repId,
            DateTime start,
            DateTime end);

        IList GetObjectsForRepositoryQuery(
            RepId repId,
            Query query);

        long GetNextRepositoryObjectId(
            RepId repId);

        long GetNextRepositoryObjectDataId(
            RepId repId);

        /// <summary>
        /// Returns a List&lt;long&gt; for a count, whereas GetNextChangesetIds takes a count but
        /// returns a single long.
        /// </summary>
        List<long> GetNextRepositoryObjectIds(
            RepId repId,
            int count);

        long GetNextRepositoryObjectIdForBulkOperation(
            RepId repId);

        void MakePersistentRepositoryObjectIdAfterBulkOperation(
            RepId repId);

        long GetNextChangesetId(
            RepId repId);

        long GetNextChangesetIds(
            RepId repId,
            int count);

        long GetNextShelveId(
            RepId repId);

        long GetNextSecurityPathBranchEntryId(
            RepId repId);

        void NotifyChangesetId(
            RepId repId,
            long changesetId);

        /// <summary>
        /// GetObjectIdFromGuid and GetGuidFromObjectId both need the ObjectType. The array forms
        /// take none, and come in generic, item and revision variants.
        /// </summary>
        long GetObjectIdFromGuid(
            RepId repId,
            Guid guid,
            ObjectType type);

        /// <summary>
        /// Maps only the GUIDs it is given; GetFullGuidTable takes no GUID list.
        /// </summary>
        Dictionary<Guid, long> GetGuidTable(
            RepId repId,
            List<Guid> guids);

        Dictionary<Guid, long> GetFullGuidTable(RepId repId);

        Guid GetGuidFromObjectId(
            RepId repId,
            long objId,
            ObjectType type);

        Guid[] GetGuidsFromObjectIds(
            RepId repId,
            long[] objIds);

        Guid[] GetItemGuidsFromItemIds(
            RepId repId,
            long[] itemIds);

        Guid[] GetRevisionGuidsFromRevisionIds(
            RepId repId,
            long[] revIds);

        ReplicatedChangesetInfo GetFirstChangesetOnBranch(
            RepId repId,
            Guid id);

        ReplicatedChangesetInfo[] GetReplicatedChangesetsOnBranch(
            RepId repId,
            Guid brGuid);

        /// <summary>
        /// Identifies the branch by numeric id, while GetMergeLinksOnBranch takes a branch GUID.
        /// </summary>
        MergeLink[] GetAllMergeLinks(
            RepId repId,
            long brId);

        MergeLink[] GetMergeLinksOnBranch(
            RepId repId,
            Guid brGuid);

        /// <summary>
        /// Filters by a starting DateTime rather than by branch.
        /// </summary>
        MergeLink[] GetMergeLinksOnRepository(
            RepId repId,
            DateTime from);

        ReplicatedChangesetInfo GetParentChangesetForBranch(
            RepId repId,
            Guid id);

        /// <summary>
        /// A trigger is addressed either by its type, event subtype and position, or by its id.
        /// GetNextTriggerPosition works on the same pair of type and subtype.
        /// </summary>
        TriggerInfo[] GetAllTriggers();

        List<RevisionInfo> GetItemRevisionInfos(
            RepId repId,
            long itemId);

        TriggerInfo[] GetTriggers(
            EnumTriggerType type,
            EnumTriggerEventType subtype);

        TriggerInfo GetTrigger(
            EnumTriggerType type,
            EnumTriggerEventType subtype,
            int position);

        List<ReplicationSourceInfo> GetReplicationSourcesForObjects(
            RepId repId,
            IList iobjids);

        TriggerInfo GetTrigger(long triggerId);

        int GetNextTriggerPosition(
            EnumTriggerType type,
            EnumTriggerEventType subtype);

        MergeConnectionsData GetMergeConnections(
            RepId repId,
            MergeOptions options);

        long GetLastChangesetOnBranch(
            RepId repId,
            long brId);

        /// <summary>
        /// Returns the TreeNode for one changeset, given a case flag and a path. GetChangesetTrees
        /// takes no case flag. IDataStore.CacheChangesetTree stores trees of this type, and
        /// FlushTreeCache takes only a RepId.
        /// </summary>
        TreeNode GetChangesetTree(RepId repId,
            long csetId,
            bool bIgnoreCase,
            string cmpath);

        MergeChange[] GetMergeLinkChanges(RepId repId, long mergeLinkId);

        TreeNode[] GetChangesetTrees(
            RepId repId,
            long[] csetIds,
            string cmpath);

        TreeNode GetChangesetTreeForRevision(
            RepId repId,
            long revId);

        int GetChangesetsCount(RepId repId);

        bool CanDeleteChangeset(
            RepId repId,
            long csetId);

        /// <summary>
        /// This overload takes only the repository; the next one also takes a list of branch GUIDs.
        /// </summary>
        List<BranchHead> GetBranchesHead(RepId repId);

        List<BranchHead> GetBranchesHead(
            RepId repId,
            IList<Guid> branches);

        /// <summary>
        /// A replication source is found either by its GUID or by a pair of server and repository
        /// names.
        /// </summary>
        ReplicationSourceInfo GetReplicationSourceInfo(
            RepId repId,
            Guid sourceGuid);

        ReplicationSourceInfo GetReplicationSourceInfo(
            RepId repId,
            string server,
            string repositoryName);

        List<string> GetReplicationSourceServerNames(RepId repId);

        /// <summary>
        /// Takes and returns changeset GUIDs.
        /// </summary>
        List<Guid> GetExistingCsets(RepId repId, List<Guid> csGuids);

        /// <summary>
        /// Also takes the GUID of a replication source to exclude.
        /// </summary>
        List<BranchCandidates> GetBranchesCandidates(
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource);

        List<ServerSyncBranchInfo> GetSyncBranches(
            RepId repId,
            List<Guid> brGuids);

        /// <summary>
        /// Overloaded on List&lt;Guid&gt; and List&lt;long&gt;, so the element type of the argument
        /// picks the overload.
        /// </summary>
        List<ChangesetInfo> GetChangesets(
            RepId repId,
            List<Guid> csGuids);

        List<NewSyncBranchInfo> GetNewSyncBranchesInfo(
            RepId repId,
            List<ServerSyncBranchInfo> branches);

        List<ChangesetInfo> GetChangesetsWithoutChildrenOnBranch(
            RepId repId,
            long brId);

        /// <summary>
        /// The four-argument overload adds a MergeChangeType filter. GetRevisionMergeDatas takes
        /// the same keys and returns List&lt;RevisionMergeData&gt;.
        /// </summary>
        RevisionMerge[] GetRevisionMerges(
            RepId repId,
            long id,
            ObjectType type);

        RevisionMerge[] GetRevisionMerges(
            RepId repId,
            long id,
            ObjectType type,
            MergeChangeType changeType);

        List<RevisionMergeData> GetRevisionMergeDatas(
            RepId repId,
            long id,
            ObjectType type,
            MergeChangeType changeType);

        List<BranchInfo> GetBranchInfos(
            RepId repId,
            List<long> objIds);

        List<ChangesetInfo> GetChangesets(
            RepId repId,
            List<long> objIds);

        /// <summary>
        /// Label names are plain strings, while the branch variant below uses BranchName values.
        /// </summary>
        List<string> GetExistingLabelsNames(
            RepId repId,
            List<string> names);

        List<BranchName> GetExistingBranchesNames(
            RepId repId,
            List<BranchName> names);

        void FlushTreeCache(RepId repId);

        bool BranchExists(
            RepId repId,
            long brId);

        bool ChangesetExists(
            RepId repId,
            long csetId);

        /// <summary>
        /// Returns a SEID, the same owner type that IOwnerQuery returns.
        /// </summary>
        SEID GetChangesetOwner(
            RepId repId,
            long csetId);

        string GetFullBranchName(
            RepId repId,
            long brId);

        /// <summary>
        /// Its ICollection&lt;long&gt; result matches the csetsToMove parameter of
        /// IDataStore.MoveChangeset.
        /// </summary>
        ICollection<long> GetMoveCandidates(
            RepId repId,
            ChangesetInfo cset);

        List<ChangesetInfo> GetChangesetsOnBranch(
            RepId repId,
            long brId);

        /// <summary>
        /// Returns a HashSet&lt;long&gt;, so a membership test on the result costs constant time on
        /// average.
        /// </summary>
        HashSet<long> GetExistingRevisions(
            RepId repId,
            IList<long> revIds);
    }
}
