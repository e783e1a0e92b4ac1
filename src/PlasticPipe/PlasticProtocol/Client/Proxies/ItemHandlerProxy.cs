/*
 * Client-side implementation of the item handler interface that forwards each call to a server.
 * Each forwarding method copies its arguments onto one request message object, creates an empty
 * response message object, and passes both to the injected invoker together with the stored server
 * and an identifier from PlasticMethods. When there is a result, it is read from a property of
 * that response object after Invoke returns; Invoke's own return value is never used. The proxy
 * keeps no state between calls beyond the server and invoker given to the constructor, so it
 * imposes no call order of its own. A few interface members throw NotImplementedException instead
 * of contacting the server.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

using System.Collections;
using System.Collections.Generic;
using System;

using Codice;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Almost every IItemHandler member here is an explicit interface implementation, so it can
    /// only be reached through an IItemHandler-typed reference; GetBranchExplorer is the one public
    /// method callable on an ItemHandlerProxy reference directly.
    /// </summary>
    public class ItemHandlerProxy : Codice.CM.Interfaces.IItemHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Target of every request; assigned only in the constructor and handed unchanged to each
        /// Invoke call.
        /// </summary>
        PlasticServer mServer;
        /// <summary>
        /// Transport used by every forwarding method and returned by GetInvokeMethod; if it is
        /// null, each forwarding method fails with NullReferenceException at its Invoke line.
        /// </summary>
        IInvokeMethod mInvokeMethod;

        /// <summary>
        /// Stores both dependencies as given, without null checks; Invoke is first called on the
        /// first interface method call, not here.
        /// </summary>
        public ItemHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region IItemHandler implementation

        /// <summary>
        /// All five arguments go out together in a single ArchiveDataMessage, so the whole segments
        /// array travels in one request rather than one call per segment; the array reference is
        /// placed on the message, not copied here.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.ArchiveData(Codice.CM.Common.RepId repId, Codice.CM.Common.ArchiveSegment[] segments, System.Guid volume, string comment, string baseFileName)
        {
            ArchiveDataMessage arg = new ArchiveDataMessage();
            arg.RepId = repId;
            arg.Segments = segments;
            arg.Volume = volume;
            arg.Comment = comment;
            arg.BaseFileName = baseFileName;

            // Methods that return nothing still pass a VoidMessage as the response argument, so
            // every Invoke call in this class has the same four-argument shape; nothing is read
            // from it afterwards.
            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ArchiveData, arg, response);
        }

        /// <summary>
        /// Sends only the serialized merge source; the MergeResult property of the response is
        /// returned after Invoke without any check on its value.
        /// </summary>
        Codice.CM.Common.MergeResult Codice.CM.Interfaces.IItemHandler.CalculateMerge(Codice.CM.Common.Serialization.SerializedMergeSource mergeSource)
        {
            CalculateMergeMessage arg = new CalculateMergeMessage();
            arg.MergeSource = mergeSource;

            MergeResultResponseMessage response = new MergeResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CalculateMerge, arg, response);

            return response.MergeResult;
        }

        /// <summary>
        /// Targets one item, identified by repId plus itemId; the enum value is forwarded without
        /// range checking, so an integer cast to EnumRevisionType reaches Invoke unchanged.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.ChangeRevisionType(Codice.CM.Common.RepId repId, long itemId, Codice.CM.Common.EnumRevisionType type)
        {
            ChangeRevisionTypeMessage arg = new ChangeRevisionTypeMessage();
            arg.RepId = repId;
            arg.ItemId = itemId;
            arg.RevisionType = type;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ChangeRevisionType, arg, response);
        }

        /// <summary>
        /// First of two CheckIn overloads: this one identifies the content by a root revision id
        /// and uses PlasticMethods.CheckIn, while the next sends a changed tree under
        /// CheckInChangedTree. Both read CheckInResultResponseMessage.CheckInResult, so callers get
        /// the same result type from either.
        /// </summary>
        Codice.CM.Interfaces.CheckInResult Codice.CM.Interfaces.IItemHandler.CheckIn(Codice.CM.Common.RepId repId, long brId, long rootRevId, Codice.CM.Common.CheckinSource ciSource)
        {
            CheckInMessage arg = new CheckInMessage();
            arg.RepId = repId;
            arg.BranchId = brId;
            arg.RootRevId = rootRevId;
            arg.CiSource = ciSource;

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckIn, arg, response);

            return response.CheckInResult;
        }

        /// <summary>
        /// Carries the modified part of the tree as a SerializedTreeChangedNode instead of a root
        /// revision id; the branch id and checkin source are sent alongside it just as in the other
        /// overload.
        /// </summary>
        Codice.CM.Interfaces.CheckInResult Codice.CM.Interfaces.IItemHandler.CheckIn(Codice.CM.Common.RepId repId, long brId, Codice.CM.Common.Serialization.SerializedTreeChangedNode changedTree, Codice.CM.Common.CheckinSource ciSource)
        {
            CheckInChangedTreeMessage arg = new CheckInChangedTreeMessage();
            arg.RepId = repId;
            arg.BranchId = brId;
            arg.ChangedTree = changedTree;
            arg.CiSource = ciSource;

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.CheckInChangedTree, arg, response);

            return response.CheckInResult;
        }

        /// <summary>
        /// Sends repository, changeset and target branch ids; no confirmation value comes back, so
        /// the caller gets nothing from this method to check.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.MoveChangeset(Codice.CM.Common.RepId repId, long changesetId, long branchId)
        {
            MoveChangesetMessage arg = new MoveChangesetMessage();
            arg.RepId = repId;
            arg.ChangesetId = changesetId;
            arg.BranchId = branchId;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.MoveChangeset, arg, response);
        }

        /// <summary>
        /// Unlike MoveChangeset this returns a flag: the bool is BoolResponseMessage.Response as it
        /// stands after Invoke, passed through without interpretation.
        /// </summary>
        bool Codice.CM.Interfaces.IItemHandler.DeleteChangeset(Codice.CM.Common.RepId repId, long changesetId)
        {
            DeleteChangesetMessage arg = new DeleteChangesetMessage();
            arg.RepId = repId;
            arg.ChangesetId = changesetId;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteChangeset, arg, response);

            return response.Response;
        }

        /// <summary>
        /// The three diff methods all return DiffResult from DiffResultResponseMessage and differ
        /// only in what they send: two changeset ids here, plus two changed trees in
        /// DiffWithChanges, plus a path in SubtreeDiff. The flags value is forwarded as given.
        /// </summary>
        Codice.CM.Common.DiffResult Codice.CM.Interfaces.IItemHandler.Diff(Codice.CM.Common.RepId repId, long srcCsetId, long dstCsetId, Codice.CM.Common.Merge.DiffModifiers flags)
        {
            DiffMessage arg = new DiffMessage();
            arg.RepId = repId;
            arg.SrcCsetId = srcCsetId;
            arg.DstCsetId = dstCsetId;
            arg.Flags = flags;

            DiffResultResponseMessage response = new DiffResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.Diff, arg, response);

            return response.DiffResult;
        }

        /// <summary>
        /// Both changed trees go out next to the changeset ids; none of the arguments is inspected
        /// before sending.
        /// </summary>
        Codice.CM.Common.DiffResult Codice.CM.Interfaces.IItemHandler.DiffWithChanges(Codice.CM.Common.RepId repId, long srcCsetId, long dstCsetId, Codice.CM.Common.Serialization.SerializedTreeChangedNode srcChangedTree, Codice.CM.Common.Serialization.SerializedTreeChangedNode dstChangedTree, Codice.CM.Common.Merge.DiffModifiers flags)
        {
            DiffWithChangesMessage arg = new DiffWithChangesMessage();
            arg.RepId = repId;
            arg.SrcCsetId = srcCsetId;
            arg.DstCsetId = dstCsetId;
            arg.SrcChangedTree = srcChangedTree;
            arg.DstChangedTree = dstChangedTree;
            arg.Flags = flags;

            DiffResultResponseMessage response = new DiffResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.DiffWithChanges, arg, response);

            return response.DiffResult;
        }

        /// <summary>
        /// The cmpath string limits the diff to a subtree and is sent exactly as passed; the proxy
        /// does no trimming or normalising of it.
        /// </summary>
        Codice.CM.Common.DiffResult Codice.CM.Interfaces.IItemHandler.SubtreeDiff(Codice.CM.Common.RepId repId, long srcCsetId, long dstCsetId, string cmpath, Codice.CM.Common.Merge.DiffModifiers flags)
        {
            SubTreeDiffMessage arg = new SubTreeDiffMessage();
            arg.RepId = repId;
            arg.SrcCsetId = srcCsetId;
            arg.DstCsetId = dstCsetId;
            arg.CmPath = cmpath;
            arg.Flags = flags;

            DiffResultResponseMessage response = new DiffResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.SubtreeDiff, arg, response);

            return response.DiffResult;
        }

        /// <summary>
        /// Untyped at this layer: the query text goes out as a raw string, and the object from
        /// ExecuteQueryResultResponseMessage is returned without a cast, so the caller has to know
        /// what type to expect.
        /// </summary>
        object Codice.CM.Interfaces.IItemHandler.ExecuteQuery(Codice.CM.Common.RepId repId, string query)
        {
            ExecuteQueryMessage arg = new ExecuteQueryMessage();
            arg.RepId = repId;
            arg.Query = query;

            ExecuteQueryResultResponseMessage response = new ExecuteQueryResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteQuery, arg, response);

            return response.QueryResult;
        }

        /// <summary>
        /// Batch form: several repository ids and several queries go out in one request and an
        /// object array comes back from QueryResultArrayResponseMessage; the proxy does no pairing
        /// of results to queries.
        /// </summary>
        object[] Codice.CM.Interfaces.IItemHandler.ExecuteSimpleQuery(Codice.CM.Common.Serialization.RepIdArray repIds, Codice.CM.Common.Query[] queries)
        {
            ExecuteSimpleQueriesMessage arg = new ExecuteSimpleQueriesMessage();
            arg.RepIds = repIds;
            arg.Queries = queries;

            QueryResultArrayResponseMessage response = new QueryResultArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteSimpleQueries, arg, response);

            return response.QueryResults;
        }

        /// <summary>
        /// The single-query overload uses its own method identifier and response type instead of
        /// wrapping the query in a one-element array for the batch call above.
        /// </summary>
        object Codice.CM.Interfaces.IItemHandler.ExecuteSimpleQuery(Codice.CM.Common.RepId repId, Codice.CM.Common.Query query)
        {
            ExecuteSimpleQueryMessage arg = new ExecuteSimpleQueryMessage();
            arg.RepId = repId;
            arg.Query = query;

            QueryResultResponseMessage response = new QueryResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ExecuteSimpleQuery, arg, response);

            return response.QueryResult;
        }

        /// <summary>
        /// Only the revision info is sent, with no separate repository id; like the two graph
        /// variants below, it returns one AnnotateNode from AnnotateNodeResponseMessage.
        /// </summary>
        Codice.CM.Common.AnnotateNode Codice.CM.Interfaces.IItemHandler.GetAnnotate(Codice.CM.Common.RevisionInfo revInfo)
        {
            GetAnnotateMessage arg = new GetAnnotateMessage();
            arg.RevisionInfo = revInfo;

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotate, arg, response);

            return response.Node;
        }

        /// <summary>
        /// Picks the annotate graph by branch, item and revision ids; the changeset variant that
        /// follows is built the same way but sends a changeset id in place of the branch id.
        /// </summary>
        Codice.CM.Common.AnnotateNode Codice.CM.Interfaces.IItemHandler.GetAnnotateGraphForBranchDifferences(Codice.CM.Common.RepId repId, long brId, long itemId, long revId)
        {
            GetAnnotateGraphForBranchDifferencesMessage arg = new GetAnnotateGraphForBranchDifferencesMessage();
            arg.RepId = repId;
            arg.BranchId = brId;
            arg.ItemId = itemId;
            arg.RevId = revId;

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotateGraphForBranchDifferences, arg, response);

            return response.Node;
        }

        Codice.CM.Common.AnnotateNode Codice.CM.Interfaces.IItemHandler.GetAnnotateGraphForChangesetDifferences(Codice.CM.Common.RepId repId, long csetId, long itemId, long revId)
        {
            GetAnnotateGraphForChangesetDifferencesMessage arg = new GetAnnotateGraphForChangesetDifferencesMessage();
            arg.RepId = repId;
            arg.CsetId = csetId;
            arg.ItemId = itemId;
            arg.RevId = revId;

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetAnnotateGraphForChangesetDifferences, arg, response);

            return response.Node;
        }

        /// <summary>
        /// Two lookups share ChangesetInfoResponseMessage: this one by GUID under
        /// GetChangesetInfoByGuid, the next by changeset number under GetChangesetInfoByNumber. The
        /// overload chosen therefore decides which server operation runs.
        /// </summary>
        Codice.CM.Common.ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetChangesetInfo(Codice.CM.Common.RepId repId, System.Guid csGuid)
        {
            GetChangesetInfoByGuidMessage arg = new GetChangesetInfoByGuidMessage();
            arg.RepId = repId;
            arg.GUID = csGuid;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetInfoByGuid, arg, response);

            return response.CsetInfo;
        }

        Codice.CM.Common.ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetChangesetInfo(Codice.CM.Common.RepId repId, long csNumber)
        {
            GetChangesetInfoByCsetNumberMessage arg = new GetChangesetInfoByCsetNumberMessage();
            arg.RepId = repId;
            arg.CsetNumber = csNumber;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetInfoByNumber, arg, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// Batch lookup by GUID list; the list reference is put on the message as given, and the
        /// result is ChangesetInfoListResponseMessage.ChangesetsInfo.
        /// </summary>
        System.Collections.Generic.IList<Codice.CM.Common.ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetChangesetsInfo(Codice.CM.Common.RepId repId, System.Collections.Generic.IList<System.Guid> csets)
        {
            GetChangesetsInfoByGuidMessage arg = new GetChangesetsInfoByGuidMessage();
            arg.RepId = repId;
            arg.GUIDS = csets;

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetsInfoByGuid, arg, response);

            return response.ChangesetsInfo;
        }

        /// <summary>
        /// Throws on every call without contacting the server, so code that may be holding this
        /// proxy as its IItemHandler has to use the GUID overload above.
        /// </summary>
        System.Collections.Generic.List<Codice.CM.Common.ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetChangesetsInfo(Codice.CM.Common.RepId repId, System.Collections.Generic.List<long> csNumbers)
        {
            throw new NotImplementedException(
                "GetChangesetsInfo(RepId repId, List<long> csNumbers) " +
                "is not called from the client. Implemented due to interface restrictions.");
        }

        /// <summary>
        /// All tree-returning methods read SerializedTreeNodeResponseMessage.TreeNode; this one
        /// picks the tree by changeset number and path, with the options passed through unchanged.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedTreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTree(Codice.CM.Common.RepId repId, long csetNumber, string cmpath, Codice.CM.Common.TreeOptions options)
        {
            GetChangesetTreeMessage arg = new GetChangesetTreeMessage();
            arg.RepId = repId;
            arg.CsetNumber = csetNumber;
            arg.CmPath = cmpath;
            arg.TreeOptions = options;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTree, arg, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Same request as GetChangesetTree plus the cloak rule list, mount path and cloaked
        /// options; the list is sent as given, and this class applies none of the rules itself.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedTreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetCloakedTree(
            Codice.CM.Common.RepId repId, long csetNumber, string cmpath, Codice.CM.Common.TreeOptions treeOptions,
            System.Collections.Generic.List<string> cloakedRules, string mountPath, Codice.CM.Common.CloakedOptions cloakedOptions)
        {
            GetChangesetCloakedTreeMessage arg = new GetChangesetCloakedTreeMessage();
            arg.RepId = repId;
            arg.CsetNumber = csetNumber;
            arg.CmPath = cmpath;
            arg.TreeOptions = treeOptions;
            arg.CloakedRules = cloakedRules;
            arg.MountPath = mountPath;
            arg.CloakedOptions = cloakedOptions;
            
            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetCloakedTree, arg, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Picks the tree by a revision id instead of a changeset number and sends no path
        /// argument.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedTreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTreeForRevision(Codice.CM.Common.RepId repId, long revId, Codice.CM.Common.TreeOptions options)
        {
            GetChangesetTreeForRevisionMessage arg = new GetChangesetTreeForRevisionMessage();
            arg.RepId = repId;
            arg.RevId = revId;
            arg.Options = options;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForRevision, arg, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Like the previous method, except the revision is named by a RevSpec that is not resolved
        /// here; ResolveRevSpec is the separate call that turns a spec into a RevisionInfo.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedTreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTreeForRevisionByRevSpec(Codice.CM.Common.RepId repId, Codice.CM.Common.RevSpec revSpec, Codice.CM.Common.TreeOptions options)
        {
            GetChangesetTreeForRevisionByRevSpecMessage arg = new GetChangesetTreeForRevisionByRevSpecMessage();
            arg.RepId = repId;
            arg.RevSpec = revSpec;
            arg.Options = options;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForRevisionByRevSpec, arg, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Combines RevSpec selection with the path, cloak rules, mount path and cloaked options of
        /// the other cloaked tree calls.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedTreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
            Codice.CM.Common.RepId repId, Codice.CM.Common.RevSpec revSpec, string cmPath, Codice.CM.Common.TreeOptions treeOptions,
            System.Collections.Generic.List<string> cloakedRules, string mountPath, Codice.CM.Common.CloakedOptions cloakedOptions)
        {
            GetChangesetCloakedTreeForRevisionByRevSpecMessage arg = new GetChangesetCloakedTreeForRevisionByRevSpecMessage();
            arg.RepId = repId;
            arg.RevSpec = revSpec;
            arg.CmPath = cmPath;
            arg.TreeOptions = treeOptions;
            arg.CloakedRules = cloakedRules;
            arg.MountPath = mountPath;
            arg.CloakedOptions = cloakedOptions;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec, arg, response);

            return response.TreeNode;
        }

        /// <summary>
        /// Sends no repository id; the request holds only the serialized merge source and an item
        /// id, and the tree comes back in the same response type as the other tree calls.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedTreeNode Codice.CM.Interfaces.IItemHandler.GetChangesetTreeForVirtualRevision(Codice.CM.Common.Serialization.SerializedMergeSource mergeSource, long itemId)
        {
            GetChangesetTreeForVirtualRevisionMessage arg = new GetChangesetTreeForVirtualRevisionMessage();
            arg.MergeSource = mergeSource;
            arg.ItemId = itemId;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetTreeForVirtualRevision, arg, response);

            return response.TreeNode;
        }

        /// <summary>
        /// The first-, last- and parent-changeset queries for a branch all send a repId and branch
        /// id and read a single ChangesetInfo; only the message type and method identifier differ.
        /// </summary>
        Codice.CM.Common.ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetFirstChangesetOnBranch(Codice.CM.Common.RepId repId, long brId)
        {
            GetFirstChangesetOnBranchMessage arg = new GetFirstChangesetOnBranchMessage();
            arg.RepId = repId;
            arg.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetFirstChangesetOnBranch, arg, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// Looks up one item by repository and item id and returns
        /// ItemInfoResponseMessage.ItemInfo.
        /// </summary>
        Codice.CM.Common.ItemInfo Codice.CM.Interfaces.IItemHandler.GetItemInfo(Codice.CM.Common.RepId repId, long itemId)
        {
            GetItemInfoMessage arg = new GetItemInfoMessage();
            arg.RepId = repId;
            arg.ItemId = itemId;

            ItemInfoResponseMessage response = new ItemInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetItemInfo, arg, response);

            return response.ItemInfo;
        }

        Codice.CM.Common.ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetLastChangesetOnBranch(Codice.CM.Common.RepId repId, long brId)
        {
            GetLastChangesetOnBranchMessage arg = new GetLastChangesetOnBranchMessage();
            arg.RepId = repId;
            arg.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastChangesetOnBranch, arg, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// Unlike the other tree methods this returns SerializedSelectorContent from
        /// SerializedSelectorContentResponseMessage, not a bare SerializedTreeNode.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedSelectorContent Codice.CM.Interfaces.IItemHandler.GetLastChangesetTreeOnBranch(Codice.CM.Common.RepId repId, long brId, string cmpath, Codice.CM.Common.TreeOptions options)
        {
            GetLastChangesetTreeOnBranchMessage arg = new GetLastChangesetTreeOnBranchMessage();
            arg.RepId = repId;
            arg.BranchId = brId;
            arg.CmPath = cmpath;
            arg.TreeOptions = options;

            SerializedSelectorContentResponseMessage response =
                new SerializedSelectorContentResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastChangesetTreeOnBranch, arg, response);

            return response.SelectorContent;
        }

        /// <summary>
        /// Cloaked form of the previous call: same response type, with cloak rules, mount path and
        /// cloaked options added to the request.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedSelectorContent Codice.CM.Interfaces.IItemHandler.GetLastChangesetCloakedTreeOnBranch(
            Codice.CM.Common.RepId repId, long brId, string cmpath, Codice.CM.Common.TreeOptions treeOptions,
            System.Collections.Generic.List<string> cloakedRules, string mountPath, Codice.CM.Common.CloakedOptions cloakedOptions)
        {
            GetLastChangesetCloakedTreeOnBranchMessage arg = new GetLastChangesetCloakedTreeOnBranchMessage();
            arg.RepId = repId;
            arg.BranchId = brId;
            arg.CmPath = cmpath;
            arg.TreeOptions = treeOptions;
            arg.CloakedRules = cloakedRules;
            arg.MountPath = mountPath;
            arg.CloakedOptions = cloakedOptions;

            SerializedSelectorContentResponseMessage response = new SerializedSelectorContentResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastChangesetCloakedTreeOnBranch, arg, response);

            return response.SelectorContent;
        }

        /// <summary>
        /// Sends a LongArray of item ids and returns the string array from
        /// StringArrayResponseMessage.Response; nothing here checks that the two counts match.
        /// </summary>
        string[] Codice.CM.Interfaces.IItemHandler.GetLastItemNames(Codice.CM.Common.RepId repId, Codice.CM.Common.Serialization.LongArray itemIds)
        {
            GetLastItemNamesMessage arg = new GetLastItemNamesMessage();
            arg.RepId = repId;
            arg.ItemIds = itemIds;

            StringArrayResponseMessage response = new StringArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLastItemNames, arg, response);

            return response.Response;
        }

        /// <summary>
        /// Keyed by a repository name string rather than a RepId, unlike the other lock calls in
        /// this class.
        /// </summary>
        Codice.CM.Common.LockRule Codice.CM.Interfaces.IItemHandler.GetLockRule(string repname)
        {
            GetLockRuleMessage arg = new GetLockRuleMessage();
            arg.RepName = repname;

            LockRuleResponseMessage response = new LockRuleResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetLockRule, arg, response);

            return response.LockRule;
        }

        /// <summary>
        /// The dryRun flag is forwarded as is; since the method returns nothing either way, a dry
        /// run gives the caller no result value through this proxy.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.AddLockRule(Codice.CM.Common.RepId repId, string newRule, bool dryRun)
        {
            AddLockRuleMessage arg = new AddLockRuleMessage();
            arg.RepId = repId;
            arg.NewRule = newRule;
            arg.DryRun = dryRun;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.AddLockRule, arg, response);
        }

        /// <summary>
        /// The starting point is an unsigned tick count sent without conversion; this method gives
        /// zero no special meaning.
        /// </summary>
        System.Collections.Generic.IList<Codice.CM.Common.MergeLink> Codice.CM.Interfaces.IItemHandler.GetMergeLinks(Codice.CM.Common.RepId repId, ulong fromUtcTicks)
        {
            GetMergeLinksMessage arg = new GetMergeLinksMessage();
            arg.RepId = repId;
            arg.FromUtcTicks = fromUtcTicks;

            MergeLinkListResponseMessage response = new MergeLinkListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetMergeLinks, arg, response);

            return response.MergeLinks;
        }

        /// <summary>
        /// size is passed straight through, so zero or negative values are not rejected here; the
        /// result is a non-generic IList, so its element type is not enforced at compile time.
        /// </summary>
        System.Collections.IList Codice.CM.Interfaces.IItemHandler.GetNewRepositoryIds(Codice.CM.Common.RepId repId, int size)
        {
            GetNewRepositoryIdsMessage arg = new GetNewRepositoryIdsMessage();
            arg.RepId = repId;
            arg.Size = size;

            NewRepositoryIdsResponseMessage response =
                new NewRepositoryIdsResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNewRepositoryIds, arg, response);

            return response.NewRepositoryIds;
        }

        /// <summary>
        /// Returns a ChangesetInfo list through the same response type as the GUID-based
        /// GetChangesetsInfo.
        /// </summary>
        System.Collections.Generic.IList<Codice.CM.Common.ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetNotMergedHeadsOnBranch(Codice.CM.Common.RepId repId, long brId)
        {
            GetNotMergedHeadsOnBranchMessage arg = new GetNotMergedHeadsOnBranchMessage();
            arg.RepId = repId;
            arg.BranchId = brId;

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNotMergedHeadsOnBranch, arg, response);

            return response.ChangesetsInfo;
        }

        /// <summary>
        /// Fetches one segment of one object's data per call; the data type and segment number go
        /// out unchanged and the DataPacket is read from DataPacketMessage.
        /// </summary>
        Codice.CM.Common.Serialization.DataPacket Codice.CM.Interfaces.IItemHandler.GetObjectData(Codice.CM.Common.RepId repId, long objId, Codice.CM.Common.EnumDataType dataType, ulong segment)
        {
            GetObjectDataMessage arg = new GetObjectDataMessage();
            arg.RepId = repId;
            arg.ObjId = objId;
            arg.DataType = dataType;
            arg.Segment = segment;

            DataPacketMessage response = new DataPacketMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectData, arg, response);

            return response.DataPacket;
        }

        /// <summary>
        /// Object ids go out as a LongArray and a Guid array comes back from
        /// GuidArrayResponseMessage.GUIDs.
        /// </summary>
        System.Guid[] Codice.CM.Interfaces.IItemHandler.GetObjectGuids(Codice.CM.Common.RepId repId, Codice.CM.Common.Serialization.LongArray objIds)
        {
            GetObjectGuidsMessage arg = new GetObjectGuidsMessage();
            arg.RepId = repId;
            arg.ObjIds = objIds;

            GuidArrayResponseMessage response = new GuidArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectGuids, arg, response);

            return response.GUIDs;
        }

        /// <summary>
        /// Multi-object form of GetObjectData: revision ids, data types and segments travel as
        /// three separate collections, and this method does not check that they have equal lengths.
        /// </summary>
        Codice.CM.Common.Serialization.DataPacket Codice.CM.Interfaces.IItemHandler.GetObjectsData(Codice.CM.Common.RepId repId, Codice.CM.Common.Serialization.LongArray revIds, Codice.CM.Common.EnumDataType[] types, Codice.CM.Common.Serialization.ULongArray segments)
        {
            GetObjectsDataMessage arg = new GetObjectsDataMessage();
            arg.RepId = repId;
            arg.RevIds = revIds;
            arg.Types = types;
            arg.Segments = segments;

            DataPacketMessage response = new DataPacketMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectsData, arg, response);

            return response.DataPacket;
        }

        Codice.CM.Common.ChangesetInfo Codice.CM.Interfaces.IItemHandler.GetParentChangesetForBranch(Codice.CM.Common.RepId repId, long brId)
        {
            GetParentChangesetForBranchMessage arg = new GetParentChangesetForBranchMessage();
            arg.RepId = repId;
            arg.BranchId = brId;

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetParentChangesetForBranch, arg, response);

            return response.CsetInfo;
        }

        /// <summary>
        /// Takes a changeset id where GetChangesetTree takes a changeset number, and sends no path
        /// or options.
        /// </summary>
        Codice.CM.Common.Serialization.SerializedTreeNode Codice.CM.Interfaces.IItemHandler.GetPartialChangesetTree(Codice.CM.Common.RepId repId, long csetId)
        {
            GetPartialChangesetTreeMessage arg = new GetPartialChangesetTreeMessage();
            arg.RepId = repId;
            arg.CsetId = csetId;

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPartialChangesetTree, arg, response);

            return response.TreeNode;
        }

        object Codice.CM.Interfaces.IItemHandler.GetReleaseDiagramInfo(Codice.CM.Common.RepId repId, long utcStartTicks, long utcEndTicks, int stage)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The time range goes out as two signed tick values; nothing here checks that the start
        /// comes before the end.
        /// </summary>
        public Codice.CM.Common.BranchExplorerData GetBranchExplorer(Codice.CM.Common.RepId repId, long utcStartTicks, long utcEndTicks)
        {
            GetBranchExplorerMessage arg = new GetBranchExplorerMessage();
            arg.RepId = repId;
            arg.UtcStartTicks = utcStartTicks;
            arg.UtcEndTicks = utcEndTicks;

            BranchExplorerDataResponseMessage response = new BranchExplorerDataResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchExplorer, arg, response);

            return response.BranchExplorerData;
        }

        /// <summary>
        /// Lists the children of one directory revision, returned as a ChildItem array.
        /// </summary>
        Codice.CM.Common.ChildItem[] Codice.CM.Interfaces.IItemHandler.GetRevisionChildren(Codice.CM.Common.RepId repId, long directoryRevisionId)
        {
            GetRevisionChildrenMessage arg = new GetRevisionChildrenMessage();
            arg.RepId = repId;
            arg.DirectoryRevisionId = directoryRevisionId;

            ChildItemArrayResponseMessage response = new ChildItemArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionChildren, arg, response);

            return response.ChildItems;
        }

        /// <summary>
        /// GetRevisionHistory and GetRevisionTree send the same arguments and read the same
        /// HistoryBaseArrayResponseMessage; only the method identifier tells them apart.
        /// </summary>
        Codice.CM.Common.HistoryBase[] Codice.CM.Interfaces.IItemHandler.GetRevisionHistory(Codice.CM.Common.RepId repId, long itemId)
        {
            GetRevisionHistoryMessage arg = new GetRevisionHistoryMessage();
            arg.RepId = repId;
            arg.ItemId = itemId;

            HistoryBaseArrayResponseMessage response = new HistoryBaseArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionHistory, arg, response);

            return response.History;
        }

        /// <summary>
        /// Shares RevisionInfoResponseMessage with ResolveRevSpec; this one looks up a revision by
        /// numeric id.
        /// </summary>
        Codice.CM.Common.RevisionInfo Codice.CM.Interfaces.IItemHandler.GetRevisionInfo(Codice.CM.Common.RepId repId, long revisionId)
        {
            GetRevisionInfoMessage arg = new GetRevisionInfoMessage();
            arg.RepId = repId;
            arg.RevisionId = revisionId;

            RevisionInfoResponseMessage response = new RevisionInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionInfo, arg, response);

            return response.RevisionInfo;
        }

/// <summary>
/// Sends an object id together with its ObjectType and a MergeChangeType, both forwarded unchanged,
/// and returns the serialized merges from the response.
/// </summary>
Codice.CM.Common.Serialization.SerializedRevisionMerges Codice.CM.Interfaces.IItemHandler.GetRevisionMerges(Codice.CM.Common.RepId repId, long objId, Codice.CM.Common.ObjectType type, Codice.CM.Common.MergeChangeType changeType)
        {
            GetRevisionMergesMessage arg = new GetRevisionMergesMessage();
            arg.RepId = repId;
            arg.ObjId = objId;
            arg.ObjectType = type;
            arg.MergeChangeType = changeType;

            SerializedRevisionMergesResponseMessage response = new SerializedRevisionMergesResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionMerges, arg, response);

            return response.RevisionMerges;
        }

        /// <summary>
        /// The list of revision ids is sent as given and a RevisionInfoArray is returned.
        /// </summary>
        Codice.CM.Common.Serialization.RevisionInfoArray Codice.CM.Interfaces.IItemHandler.GetRevisionsInfo(Codice.CM.Common.RepId repId, System.Collections.Generic.List<long> revisionIds)
        {
            GetRevisionsInfoMessage arg = new GetRevisionsInfoMessage();
            arg.RepId = repId;
            arg.RevisionIds = revisionIds;

            RevisionInfoArrayResponseMessage response = new RevisionInfoArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionsInfo, arg, response);

            return response.RevisionInfos;
        }

        Codice.CM.Common.HistoryBase[] Codice.CM.Interfaces.IItemHandler.GetRevisionTree(Codice.CM.Common.RepId repId, long itemId)
        {
            GetRevisionTreeMessage arg = new GetRevisionTreeMessage();
            arg.RepId = repId;
            arg.ItemId = itemId;

            HistoryBaseArrayResponseMessage response = new HistoryBaseArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetRevisionTree, arg, response);

            return response.History;
        }

        /// <summary>
        /// Base changesets and heads are sent as two lists; the overload with ChangesetWalkOptions
        /// just below does not reach the server.
        /// </summary>
        System.Collections.Generic.IList<Codice.CM.Common.ChangesetInfo> Codice.CM.Interfaces.IItemHandler.GetUnlinkedFromBaseChangesets(Codice.CM.Common.RepId repId, System.Collections.Generic.IList<long> baseCsets, System.Collections.Generic.IList<long> heads)
        {
            GetUnlinkedFromBaseChangesetMessage arg = new GetUnlinkedFromBaseChangesetMessage();
            arg.RepId = repId;
            arg.BaseCsets = baseCsets;
            arg.Heads = heads;

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetUnlinkedFromBaseChangesets, arg, response);

            return response.ChangesetsInfo;
        }

        Codice.CM.Common.ChangesetWalkResult Codice.CM.Interfaces.IItemHandler.GetUnlinkedFromBaseChangesets(Codice.CM.Common.RepId repId, System.Collections.Generic.IList<long> baseCsets, System.Collections.Generic.IList<long> heads, Codice.CM.Common.ChangesetWalkOptions options)
        {
            throw new NotImplementedException();
        }

        Codice.CM.Common.Merge.CalculateMergeResult Codice.CM.Interfaces.IItemHandler.InternalCalculateMergeToForXlink(Codice.CM.Common.MergeSource mergeSource)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The LockRepSource is the whole description of what to lock; nothing is returned to the
        /// caller.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.LockItems(Codice.CM.Common.RepId repId, Codice.CM.Common.LockRepSource lockSource)
        {
            LockItemsMessage arg = new LockItemsMessage();
            arg.RepId = repId;
            arg.LockSource = lockSource;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.LockItems, arg, response);
        }

        /// <summary>
        /// Same shape as LockItems, but carries an ExtendedLockRepSource in a
        /// LockExtendedItemsMessage.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.LockExtendedItems(Codice.CM.Common.RepId repId, Codice.CM.Common.ExtendedLockRepSource lockSource)
        {
            LockExtendedItemsMessage arg = new LockExtendedItemsMessage();
            arg.RepId = repId;
            arg.LockSource = lockSource;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.LockItems, arg, response);
        }
        
        /// <summary>
        /// Unlike CalculateMerge, this also sends a comment and returns a MergeToResult read from
        /// MergeToResultResponseMessage.
        /// </summary>
        Codice.CM.Common.MergeToResult Codice.CM.Interfaces.IItemHandler.MergeTo(Codice.CM.Common.Serialization.SerializedMergeSource mergeSource, string comment)
        {
            MergeToMessage arg = new MergeToMessage();
            arg.MergeSource = mergeSource;
            arg.Comment = comment;

            MergeToResultResponseMessage response = new MergeToResultResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.MergeTo, arg, response);

            return response.MergeToResult;
        }

        void Codice.CM.Interfaces.IItemHandler.Obliterate(Codice.CM.Common.RepId repId, Codice.CM.Common.Serialization.LongArray itemIds)
        {
            throw new NotImplementedException("Obliterate method is not called from the client.");
        }

        /// <summary>
        /// Object ids go out as a LongArray; the call returns nothing.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.RemoveFilesData(Codice.CM.Common.RepId repId, Codice.CM.Common.Serialization.LongArray objIds)
        {
            RemoveFilesDataMessage arg = new RemoveFilesDataMessage();
            arg.RepId = repId;
            arg.ObjIds = objIds;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.RemoveFilesData, arg, response);
        }

        /// <summary>
        /// The tick value is sent unchanged; the proxy itself does not check whether the repository
        /// is empty.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.ResetRepositoryDateIfEmpty(Codice.CM.Common.RepId repId, ulong utcTimeTicks)
        {
            ResetRepositoryDateIfEmptyMessage arg = new ResetRepositoryDateIfEmptyMessage();
            arg.RepId = repId;
            arg.UtcTimeTicks = utcTimeTicks;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ResetRepositoryDateIfEmpty, arg, response);
        }

        /// <summary>
        /// Turns a RevSpec into a RevisionInfo by sending it to the server, reusing the response
        /// type of GetRevisionInfo.
        /// </summary>
        Codice.CM.Common.RevisionInfo Codice.CM.Interfaces.IItemHandler.ResolveRevSpec(Codice.CM.Common.RepId repId, Codice.CM.Common.RevSpec spec)
        {
            ResolveRevSpecMessage arg = new ResolveRevSpecMessage();
            arg.RepId = repId;
            arg.Spec = spec;

            RevisionInfoResponseMessage response = new RevisionInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ResolveRevSpec, arg, response);

            return response.RevisionInfo;
        }

        /// <summary>
        /// Upload counterpart of GetObjectData: one object, one segment, with the content carried
        /// as BaseObjectDataInfo.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.SetObjectData(Codice.CM.Common.RepId repId, long objId, Codice.CM.Common.BaseObjectDataInfo data, ulong segment)
        {
            SetObjectDataMessage arg = new SetObjectDataMessage();
            arg.RepId = repId;
            arg.ObjId = objId;
            arg.Data = data;
            arg.Segment = segment;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.SetObjectData, arg, response);
        }

        /// <summary>
        /// Batch upload; the singular-named parameters objId and segment are collections and fill
        /// the plural message fields ObjIds and Segments, with no length check across the three.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.SetObjectsData(Codice.CM.Common.RepId repId, LongArray objId, BaseObjectDataInfo[] data, ULongArray segment)
        {
            SetObjectsDataMessage arg = new SetObjectsDataMessage();
            arg.RepId = repId;
            arg.ObjIds = objId;
            arg.Data = data;
            arg.Segments = segment;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.SetObjectsData, arg, response);
        }

        /// <summary>
        /// The result is a CheckinException array read from CheckInExceptionArrayResponseMessage
        /// and returned as received, so the caller must inspect it.
        /// </summary>
        Codice.CM.Common.Tree.CheckinException[] Codice.CM.Interfaces.IItemHandler.TryCheckIn(Codice.CM.Common.RepId repId, long brId, Codice.CM.Common.Serialization.SerializedTreeChangedNode changedTree, Codice.CM.Common.TryCheckinSource tryCiSource)
        {
            TryCheckInMessage arg = new TryCheckInMessage();
            arg.RepId = repId;
            arg.BranchId = brId;
            arg.ChangedTree = changedTree;
            arg.TryCiSource = tryCiSource;

            CheckInExceptionArrayResponseMessage response = new CheckInExceptionArrayResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.TryCheckIn, arg, response);

            return response.CheckInExceptionArray;
        }

        /// <summary>
        /// Counterpart of ArchiveData, but keyed only by revision ids.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.UnarchiveData(Codice.CM.Common.RepId repId, Codice.CM.Common.Serialization.LongArray revIds)
        {
            UnarchiveDataMessage arg = new UnarchiveDataMessage();
            arg.RepId = repId;
            arg.RevIds = revIds;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.UnarchiveData, arg, response);
        }

        /// <summary>
        /// The lock server name and the array of items to unlock are sent together in one request.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.UnlockItems(Codice.CM.Common.RepId repId, string lockServer, Codice.CM.Common.LockRepItem[] lockItems)
        {
            UnlockItemsMessage arg = new UnlockItemsMessage();
            arg.RepId = repId;
            arg.LockServer = lockServer;
            arg.LockItems = lockItems;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.UnlockItems, arg, response);
        }

        /// <summary>
        /// Sends a RepObjectInfo for the given repository; no result is returned.
        /// </summary>
        void Codice.CM.Interfaces.IItemHandler.UpdateObject(Codice.CM.Common.RepId repId, Codice.CM.Common.RepObjectInfo repObjInfo)
        {
            UpdateObjectMessage arg = new UpdateObjectMessage();
            arg.RepId = repId;
            arg.RepObjectInfo = repObjInfo;

            VoidMessage response = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.UpdateObject, arg, response);
        }

        #endregion

        #region IPlasticProtocolProxy

        /// <summary>
        /// Returns the same invoker the constructor received, so code holding the
        /// IPlasticProtocolProxy can send further calls through the same transport.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        #endregion
    }
}
