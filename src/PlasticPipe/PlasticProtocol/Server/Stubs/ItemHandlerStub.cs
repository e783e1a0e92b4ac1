/*
 * Handles item, revision, changeset, query, merge, tree, diff and lock requests on the server
 * side. Each incoming binary request becomes a call on one IItemHandler, and the result is wrapped
 * in a response message. Handles says whether a method belongs to this stub, and ProcessMessage
 * sends it to one private method per request through its switch. Every one of those methods
 * follows the same order: build the request message, deserialize it from the reader, call
 * finished.Notify, call the handler, and return a response object or a VoidMessage. The handler
 * and the method range are set once in the constructor and only read afterwards.
 */
using System.Data;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Keeps no per-request state: each call builds its own message objects, so the only shared
    /// data are the two fields the constructor fills.
    /// </summary>
    internal class ItemHandlerStub : IStub
    {
        /// <summary>
        /// Stores the handler that does all the real work; every request method below delegates to
        /// it. Nothing here checks it for null, so a null handler fails with a
        /// NullReferenceException only when the first request arrives.
        /// </summary>
        internal ItemHandlerStub(IItemHandler handler)
        {
            mItemHandler = handler;
            // Begin and End mark the block of PlasticMethods values that Handles tests through
            // MethodRange.Contains; how the two ends are treated is decided by Contains.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetRevisionInfo;
            mMethodRange.End = PlasticMethods.GetRevisionMerges;
        }

        /// <summary>
        /// Returns true for any method the range accepts and also for six listed methods, which
        /// pass whether or not they fall inside the range. A method added to the switch below must
        /// pass this test too, or Handles reports it as not served by this stub.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method) ||
                method == PlasticMethods.MoveChangeset ||
                method == PlasticMethods.GetChangesetCloakedTree ||
                method == PlasticMethods.GetLastChangesetCloakedTreeOnBranch ||
                method == PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec ||
                method == PlasticMethods.AddLockRule ||
                method == PlasticMethods.DiffWithChanges;
        }

        /// <summary>
        /// Picks the private method by the method value and hands it the same reader and callback
        /// unchanged. Each target reads its own request layout from the reader, so the case chosen
        /// must match the layout the client wrote.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method, Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.GetRevisionInfo:
                    return GetRevisionInfo(reader, finished);
                case PlasticMethods.GetRevisionsInfo:
                    return GetRevisionsInfo(reader, finished);
                case PlasticMethods.GetObjectData:
                    return GetObjectData(reader, finished);
                case PlasticMethods.GetObjectsData:
                    return GetObjectsData(reader, finished);
                case PlasticMethods.SetObjectData:
                    return SetObjectData(reader, finished);
                case PlasticMethods.SetObjectsData:
                    return SetObjectsData(reader, finished);
                case PlasticMethods.RemoveFilesData:
                    return RemoveFilesData(reader, finished);
                case PlasticMethods.GetRevisionChildren:
                    return GetRevisionChildren(reader, finished);
                case PlasticMethods.TryCheckIn:
                    return TryCheckIn(reader, finished);
                case PlasticMethods.CheckIn:
                    return CheckIn(reader, finished);
                case PlasticMethods.CheckInChangedTree:
                    return CheckInChangedTree(reader, finished);
                case PlasticMethods.GetRevisionHistory:
                    return GetRevisionHistory(reader, finished);
                case PlasticMethods.GetRevisionTree:
                    return GetRevisionTree(reader, finished);
                case PlasticMethods.GetItemInfo:
                    return GetItemInfo(reader, finished);
                case PlasticMethods.GetLastItemNames:
                    return GetLastItemNames(reader, finished);
                case PlasticMethods.ChangeRevisionType:
                    return ChangeRevisionType(reader, finished);
                case PlasticMethods.GetBranchExplorer:
                    return GetBranchExplorer(reader, finished);
                case PlasticMethods.ExecuteSimpleQuery:
                    return ExecuteSimpleQuery(reader, finished);
                case PlasticMethods.ExecuteSimpleQueries:
                    return ExecuteSimpleQueries(reader, finished);
                case PlasticMethods.ExecuteQuery:
                    return ExecuteQuery(reader, finished);
                case PlasticMethods.ResolveRevSpec:
                    return ResolveRevSpec(reader, finished);
                case PlasticMethods.UpdateObject:
                    return UpdateObject(reader, finished);
                case PlasticMethods.GetChangesetInfoByNumber:
                    // The case label, not the method name, decides routing.
                    // GetChangesetInfoByNumber goes to GetChangesetInfoByCsetNumber, and further
                    // down GetChangesetsInfoByGuid and LockItems also go to methods with different
                    // names.
                    return GetChangesetInfoByCsetNumber(reader, finished);
                case PlasticMethods.GetChangesetInfoByGuid:
                    return GetChangesetInfoByGuid(reader, finished);
                case PlasticMethods.CalculateMerge:
                    return CalculateMerge(reader, finished);
                case PlasticMethods.MergeTo:
                    return MergeTo(reader, finished);
                case PlasticMethods.GetAnnotate:
                    return GetAnnotate(reader, finished);
                case PlasticMethods.GetAnnotateGraphForBranchDifferences:
                    return GetAnnotateGraphForBranchDifferences(reader, finished);
                case PlasticMethods.GetAnnotateGraphForChangesetDifferences:
                    return GetAnnotateGraphForChangesetDifferences(reader, finished);
                case PlasticMethods.ArchiveData:
                    return ArchiveData(reader, finished);
                case PlasticMethods.UnarchiveData:
                    return UnarchiveData(reader, finished);
                case PlasticMethods.GetFirstChangesetOnBranch:
                    return GetFirstChangesetOnBranch(reader, finished);
                case PlasticMethods.GetParentChangesetForBranch:
                    return GetParentChangesetForBranch(reader, finished);
                case PlasticMethods.GetLastChangesetOnBranch:
                    return GetLastChangesetOnBranch(reader, finished);
                case PlasticMethods.GetChangesetTree:
                    return GetChangesetTree(reader, finished);
                case PlasticMethods.GetChangesetCloakedTree:
                    return GetChangesetCloakedTree(reader, finished);
                case PlasticMethods.GetLastChangesetTreeOnBranch:
                    return GetLastChangesetTreeOnBranch(reader, finished);
                case PlasticMethods.GetLastChangesetCloakedTreeOnBranch:
                    return GetLastChangesetCloakedTreeOnBranch(reader, finished);
                case PlasticMethods.GetChangesetTreeForRevision:
			        return GetChangesetTreeForRevision(reader, finished);
                case PlasticMethods.GetChangesetTreeForRevisionByRevSpec:
			        return GetChangesetTreeForRevisionByRevSpec(reader, finished);
                case PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec:
                    return GetChangesetCloakedTreeForRevisionByRevSpec(reader, finished);
                case PlasticMethods.GetPartialChangesetTree:
                    return GetPartialChangesetTree(reader, finished);
                case PlasticMethods.GetNewRepositoryIds:
                    return GetNewRepositoryIds(reader, finished);
                case PlasticMethods.Diff:
                    return Diff(reader, finished);
                case PlasticMethods.DiffWithChanges:
                    return DiffWithChanges(reader, finished);
                case PlasticMethods.SubtreeDiff:
                    return SubtreeDiff(reader, finished);
                case PlasticMethods.MoveChangeset:
                    return MoveChangeset(reader, finished);
                case PlasticMethods.DeleteChangeset:
                    return DeleteChangeset(reader, finished);
                case PlasticMethods.ResetRepositoryDateIfEmpty:
                    return ResetRepositoryDateIfEmpty(reader, finished);
                case PlasticMethods.GetChangesetsInfoByGuid:
                    return GetChangesetsInfoByGuids(reader, finished);
                case PlasticMethods.GetNotMergedHeadsOnBranch:
                    return GetNotMergedHeadsOnBranch(reader, finished);
                case PlasticMethods.GetUnlinkedFromBaseChangesets:
                    return GetUnlinkedFromBaseChangesets(reader, finished);
                case PlasticMethods.GetMergeLinks:
                    return GetMergeLinks(reader, finished);
                case PlasticMethods.GetChangesetTreeForVirtualRevision:
                    return GetChangesetTreeForVirtualRevision(reader, finished);
                case PlasticMethods.GetObjectGuids:
                    return GetObjectGuids(reader, finished);
                case PlasticMethods.GetLockRule:
                    return GetLockRule(reader, finished);
                case PlasticMethods.AddLockRule:
                    return AddLockRule(reader, finished);
                case PlasticMethods.LockItems:
                    // LockItems requests are decoded as a LockExtendedItemsMessage and forwarded
                    // to the handler's LockExtendedItems.
                    return LockExtendedItems(reader, finished);
                case PlasticMethods.UnlockItems:
                    return UnlockItems(reader, finished);
                case PlasticMethods.GetRevisionMerges:
                    return GetRevisionMerges(reader, finished);
            }

            // A method with no case gets null here rather than an exception, even when Handles
            // accepted it, so the caller receives no response object.
            return null;
        }

        /// <summary>
        /// Sets the pattern every request method repeats: read the whole request, call
        /// finished.Notify, and only then call the handler. So the notification fires before the
        /// handler's work and never fires if Deserialize throws. Handler exceptions are not caught
        /// here and propagate out of ProcessMessage.
        /// </summary>
        INetworkMessage GetRevisionInfo(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionInfoMessage msg = new GetRevisionInfoMessage();
            msg.Deserialize(reader);
            // Placed after Deserialize, so the notification marks the point where this request has
            // been fully read from the reader, before any handler work begins.
            finished.Notify();

            RevisionInfo info = mItemHandler.GetRevisionInfo(msg.RepId, msg.RevisionId);

            return new RevisionInfoResponseMessage { RevisionInfo = info };
        }

        /// <summary>
        /// Batch form of GetRevisionInfo: the whole RevisionIds list goes to the handler in a
        /// single call, and the one RevisionInfoArray it returns becomes a single response.
        /// </summary>
        INetworkMessage GetRevisionsInfo(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionsInfoMessage msg = new GetRevisionsInfoMessage();
            msg.Deserialize(reader);
            finished.Notify();

            RevisionInfoArray infoArray = mItemHandler.GetRevisionsInfo(msg.RepId, msg.RevisionIds);

            return new RevisionInfoArrayResponseMessage { RevisionInfos = infoArray };
        }

        /// <summary>
        /// Reads one segment of an object's data, picked by DataType and Segment, and returns
        /// whatever DataPacket the handler builds for it.
        /// </summary>
        INetworkMessage GetObjectData(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectDataMessage msg = new GetObjectDataMessage();
            msg.Deserialize(reader);
            finished.Notify();

            DataPacket packet = mItemHandler.GetObjectData(
                msg.RepId, msg.ObjId, msg.DataType, msg.Segment);

            return new DataPacketMessage { DataPacket = packet };
        }

        /// <summary>
        /// Passes the RevIds, Types and Segments lists to the handler together and gets back a
        /// single DataPacket for all of them. This stub does not check that the lists have matching
        /// lengths.
        /// </summary>
        INetworkMessage GetObjectsData(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectsDataMessage msg = new GetObjectsDataMessage();
            msg.Deserialize(reader);
            finished.Notify();

            DataPacket packet = mItemHandler.GetObjectsData(
                msg.RepId, msg.RevIds, msg.Types, msg.Segments);

            return new DataPacketMessage { DataPacket = packet };
        }

        /// <summary>
        /// Writes one data segment for an object. The reply is an empty VoidMessage, so there is
        /// still a response object to send once the handler returns.
        /// </summary>
        INetworkMessage SetObjectData(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetObjectDataMessage msg = new SetObjectDataMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.SetObjectData(msg.RepId, msg.ObjId, msg.Data, msg.Segment);

            return new VoidMessage();
        }

        /// <summary>
        /// Batch write: the ObjIds, Data and Segments read from the request reach the handler in
        /// one call, and the reply is a VoidMessage.
        /// </summary>
        INetworkMessage SetObjectsData(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetObjectsDataMessage msg = new SetObjectsDataMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.SetObjectsData(msg.RepId, msg.ObjIds, msg.Data, msg.Segments);

            return new VoidMessage();
        }

        /// <summary>
        /// Forwards the repository id and the object ids whose file data the handler removes; the
        /// reply carries no result.
        /// </summary>
        INetworkMessage RemoveFilesData(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RemoveFilesDataMessage msg = new RemoveFilesDataMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.RemoveFilesData(msg.RepId, msg.ObjIds);

            return new VoidMessage();
        }

        /// <summary>
        /// Lists the entries under one directory revision and returns them as a ChildItem array,
        /// empty or null exactly as the handler gives it.
        /// </summary>
        INetworkMessage GetRevisionChildren(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionChildrenMessage msg = new GetRevisionChildrenMessage();
            msg.Deserialize(reader);
            finished.Notify();

            ChildItem[] childItems = mItemHandler.GetRevisionChildren(msg.RepId, msg.DirectoryRevisionId);

            return new ChildItemArrayResponseMessage { ChildItems = childItems };
        }

        /// <summary>
        /// Runs a trial check-in of a changed tree on a branch. The problems the handler reports
        /// come back as a CheckinException array inside the response rather than being thrown here.
        /// </summary>
        INetworkMessage TryCheckIn(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            TryCheckInMessage msg = new TryCheckInMessage();
            msg.Deserialize(reader);
            finished.Notify();

            CheckinException[] exceptions = mItemHandler.TryCheckIn(
                msg.RepId, msg.BranchId, msg.ChangedTree, msg.TryCiSource);

            return new CheckInExceptionArrayResponseMessage
            {
                CheckInExceptionArray = exceptions
            };
        }

        /// <summary>
        /// Checks in from a root revision id. CheckInChangedTree below calls the other CheckIn
        /// overload with a changed tree instead, and both reply with a
        /// CheckInResultResponseMessage.
        /// </summary>
        INetworkMessage CheckIn(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckInMessage msg = new CheckInMessage();
            msg.Deserialize(reader);
            finished.Notify();

            CheckInResult checkinResult = mItemHandler.CheckIn(
                msg.RepId, msg.BranchId, msg.RootRevId, msg.CiSource);

            return new CheckInResultResponseMessage { CheckInResult = checkinResult };
        }

        /// <summary>
        /// Shares the handler method name with CheckIn above, but the overload chosen is the one
        /// taking msg.ChangedTree in place of a root revision id.
        /// </summary>
        INetworkMessage CheckInChangedTree(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckInChangedTreeMessage msg = new CheckInChangedTreeMessage();
            msg.Deserialize(reader);
            finished.Notify();

            CheckInResult result = mItemHandler.CheckIn(
                msg.RepId, msg.BranchId, msg.ChangedTree, msg.CiSource);

            return new CheckInResultResponseMessage { CheckInResult = result };
        }

        /// <summary>
        /// GetRevisionHistory and GetRevisionTree read the same RepId and ItemId and both reply
        /// with a HistoryBase array. They differ only in which handler method fills it.
        /// </summary>
        INetworkMessage GetRevisionHistory(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionHistoryMessage msg = new GetRevisionHistoryMessage();
            msg.Deserialize(reader);
            finished.Notify();

            HistoryBase[] history = mItemHandler.GetRevisionHistory(msg.RepId, msg.ItemId);

            return new HistoryBaseArrayResponseMessage { History = history };
        }

        INetworkMessage GetRevisionTree(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionTreeMessage msg = new GetRevisionTreeMessage();
            msg.Deserialize(reader);
            finished.Notify();

            HistoryBase[] history = mItemHandler.GetRevisionTree(msg.RepId, msg.ItemId);

            return new HistoryBaseArrayResponseMessage { History = history };
        }

        /// <summary>
        /// Fetches the ItemInfo for one item id in a repository and wraps it unchanged in an
        /// ItemInfoResponseMessage.
        /// </summary>
        INetworkMessage GetItemInfo(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetItemInfoMessage msg = new GetItemInfoMessage();
            msg.Deserialize(reader);
            finished.Notify();

            ItemInfo info = mItemHandler.GetItemInfo(msg.RepId, msg.ItemId);

            return new ItemInfoResponseMessage { ItemInfo = info };
        }

        /// <summary>
        /// Returns the names for the requested item ids as a plain string array, in whatever order
        /// and length the handler produces.
        /// </summary>
        INetworkMessage GetLastItemNames(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastItemNamesMessage msg = new GetLastItemNamesMessage();
            msg.Deserialize(reader);
            finished.Notify();

            string[] itemNames = mItemHandler.GetLastItemNames(msg.RepId, msg.ItemIds);

            return new StringArrayResponseMessage { Response = itemNames };
        }

        /// <summary>
        /// Applies a new revision type to an item; only success or an exception from the handler
        /// tells the client how it went.
        /// </summary>
        INetworkMessage ChangeRevisionType(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ChangeRevisionTypeMessage msg = new ChangeRevisionTypeMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.ChangeRevisionType(msg.RepId, msg.ItemId, msg.RevisionType);

            return new VoidMessage();
        }

        /// <summary>
        /// Limits branch explorer data to the span between two UTC tick values from the request.
        /// The ticks pass through unconverted, so both ends use the client's tick values.
        /// </summary>
        INetworkMessage GetBranchExplorer(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchExplorerMessage msg = new GetBranchExplorerMessage();
            msg.Deserialize(reader);
            finished.Notify();

            var result = mItemHandler.GetBranchExplorer(
                msg.RepId, msg.UtcStartTicks, msg.UtcEndTicks);

            return new BranchExplorerDataResponseMessage
            {
                BranchExplorerData = result
            };
        }

        /// <summary>
        /// The handler returns an untyped object, so the response also records the query's
        /// ObjectType. That type is copied from the request rather than inferred from the result.
        /// </summary>
        INetworkMessage ExecuteSimpleQuery(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteSimpleQueryMessage msg = new ExecuteSimpleQueryMessage();
            msg.Deserialize(reader);
            finished.Notify();

            object queryResult = mItemHandler.ExecuteSimpleQuery(msg.RepId, msg.Query);

            return new QueryResultResponseMessage
            {
                QueryResultType = msg.Query.ObjectType,
                QueryResult = queryResult
            };
        }

        /// <summary>
        /// Runs several queries against the given repository ids in one handler call and returns
        /// all results in one array response.
        /// </summary>
        INetworkMessage ExecuteSimpleQueries(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteSimpleQueriesMessage msg = new ExecuteSimpleQueriesMessage();
            msg.Deserialize(reader);
            finished.Notify();

            object[] results = mItemHandler.ExecuteSimpleQuery(msg.RepIds, msg.Queries);

            QueryResultArrayResponseMessage queryResultMessage =
                new QueryResultArrayResponseMessage();

            // The types array is sized by the results, but each entry is read from the query at
            // the same index, so results and queries pair up by position. With 3 queries and 3
            // results, the types become the ObjectType of queries 0, 1 and 2 in order. More
            // results than queries would index past the end of Queries.
            queryResultMessage.QueryResultTypes =
                new EnumQueryObjectType[results.Length];

            for (int i = 0; i < queryResultMessage.QueryResultTypes.Length; i++)
            {
                queryResultMessage.QueryResultTypes[i] = msg.Queries[i].ObjectType;
            }

            queryResultMessage.QueryResults = results;

            return queryResultMessage;
        }

        INetworkMessage ExecuteQuery(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteQueryMessage msg = new ExecuteQueryMessage();
            msg.Deserialize(reader);
            finished.Notify();

            // The result is narrowed with 'as', so any handler result that is not a DataSet
            // reaches the response as null instead of raising an exception.
            DataSet dataSet = mItemHandler.ExecuteQuery(msg.RepId, msg.Query) as DataSet;

            return new ExecuteQueryResultResponseMessage { QueryResult = dataSet };
        }

        /// <summary>
        /// Turns a revision spec into a RevisionInfo and reuses the response type of
        /// GetRevisionInfo, so both replies have the same shape.
        /// </summary>
        INetworkMessage ResolveRevSpec(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ResolveRevSpecMessage msg = new ResolveRevSpecMessage();
            msg.Deserialize(reader);
            finished.Notify();

            RevisionInfo info = mItemHandler.ResolveRevSpec(msg.RepId, msg.Spec);

            return new RevisionInfoResponseMessage { RevisionInfo = info };
        }

        /// <summary>
        /// Sends the repository object description from the request to the handler to be updated;
        /// the reply is a VoidMessage.
        /// </summary>
        INetworkMessage UpdateObject(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateObjectMessage msg = new UpdateObjectMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.UpdateObject(msg.RepId, msg.RepObjectInfo);

            return new VoidMessage();
        }

        /// <summary>
        /// Looks up a changeset by its number. GetChangesetInfoByGuid below uses the GUID overload
        /// of the same handler method, and both reply with a ChangesetInfoResponseMessage.
        /// </summary>
        INetworkMessage GetChangesetInfoByCsetNumber(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetInfoByCsetNumberMessage msg = new GetChangesetInfoByCsetNumberMessage();
            msg.Deserialize(reader);
            finished.Notify();

            Codice.CM.Common.ChangesetInfo changeset = mItemHandler.GetChangesetInfo(
                msg.RepId, msg.CsetNumber);

            return new ChangesetInfoResponseMessage
            {
                CsetInfo = changeset
            };
        }

        INetworkMessage GetChangesetInfoByGuid(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetInfoByGuidMessage msg = new GetChangesetInfoByGuidMessage();
            msg.Deserialize(reader);
            finished.Notify();

            Codice.CM.Common.ChangesetInfo changeset = mItemHandler.GetChangesetInfo(
                msg.RepId, msg.GUID);

            return new ChangesetInfoResponseMessage
            {
                CsetInfo = changeset
            };
        }

        /// <summary>
        /// Uses an explicit cast, so the handler result must be a List of ChangesetInfo or null;
        /// any other collection type throws InvalidCastException at this point.
        /// GetNotMergedHeadsOnBranch and GetUnlinkedFromBaseChangesets use the same cast.
        /// </summary>
        INetworkMessage GetChangesetsInfoByGuids(Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetsInfoByGuidMessage msg = new GetChangesetsInfoByGuidMessage();
            msg.Deserialize(reader);
            finished.Notify();

            var changesets = mItemHandler.GetChangesetsInfo(
                msg.RepId, msg.GUIDS);

            return new ChangesetInfoListResponseMessage
            {
                ChangesetsInfo =
                (System.Collections.Generic.List<ChangesetInfo>)changesets
            };
        }

        /// <summary>
        /// Needs only MergeSource from the request, with no separate repository id. The request's
        /// Version is copied into the response so the reply carries the version number the client
        /// sent.
        /// </summary>
        INetworkMessage CalculateMerge(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CalculateMergeMessage msg = new CalculateMergeMessage();
            msg.Deserialize(reader);
            finished.Notify();

            Codice.CM.Common.MergeResult mergeResult = mItemHandler.CalculateMerge(msg.MergeSource);

            MergeResultResponseMessage responseMessage = new MergeResultResponseMessage();
            responseMessage.Version = msg.Version;
            responseMessage.MergeResult = mergeResult;

            return responseMessage;
        }

        /// <summary>
        /// Applies a merge with the supplied comment. It mirrors CalculateMerge, including copying
        /// the request's Version into the response.
        /// </summary>
        INetworkMessage MergeTo(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            MergeToMessage msg = new MergeToMessage();
            msg.Deserialize(reader);
            finished.Notify();

            Codice.CM.Common.MergeToResult mergeResult =
                mItemHandler.MergeTo(msg.MergeSource, msg.Comment);

            MergeToResultResponseMessage responseMessage =
                new MergeToResultResponseMessage();

            responseMessage.Version = msg.Version;
            responseMessage.MergeToResult = mergeResult;

            return responseMessage;
        }

        /// <summary>
        /// Identifies the file only through the RevisionInfo in the request; no repository id is
        /// read for this call.
        /// </summary>
        INetworkMessage GetAnnotate(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAnnotateMessage msg = new GetAnnotateMessage();
            msg.Deserialize(reader);
            finished.Notify();

            AnnotateNode node = mItemHandler.GetAnnotate(msg.RevisionInfo);

            AnnotateNodeResponseMessage responseMessage = new AnnotateNodeResponseMessage();
            responseMessage.Node = node;

            return responseMessage;
        }

        /// <summary>
        /// Annotates a revision against a branch's differences. The changeset variant below takes
        /// CsetId where this takes BranchId and otherwise has the same inputs and response type.
        /// </summary>
        INetworkMessage GetAnnotateGraphForBranchDifferences(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAnnotateGraphForBranchDifferencesMessage msg = new GetAnnotateGraphForBranchDifferencesMessage();
            msg.Deserialize(reader);
            finished.Notify();

            AnnotateNode node = mItemHandler.GetAnnotateGraphForBranchDifferences(
                msg.RepId, msg.BranchId, msg.ItemId, msg.RevId);

            AnnotateNodeResponseMessage responseMessage = new AnnotateNodeResponseMessage();
            responseMessage.Node = node;

            return responseMessage;
        }

        INetworkMessage GetAnnotateGraphForChangesetDifferences(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAnnotateGraphForChangesetDifferencesMessage msg = new GetAnnotateGraphForChangesetDifferencesMessage();
            msg.Deserialize(reader);
            finished.Notify();

            AnnotateNode node = mItemHandler.GetAnnotateGraphForChangesetDifferences(
                msg.RepId, msg.CsetId, msg.ItemId, msg.RevId);

            AnnotateNodeResponseMessage responseMessage = new AnnotateNodeResponseMessage();
            responseMessage.Node = node;

            return responseMessage;
        }

        /// <summary>
        /// Passes the segments, volume, comment and base file name straight to the handler and
        /// replies with a VoidMessage after it returns.
        /// </summary>
        INetworkMessage ArchiveData(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ArchiveDataMessage msg = new ArchiveDataMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.ArchiveData(
                msg.RepId, msg.Segments, msg.Volume, msg.Comment, msg.BaseFileName);

            return new VoidMessage();
        }

        /// <summary>
        /// Forwards the revision ids whose archived data the handler brings back; nothing is
        /// returned beyond the VoidMessage.
        /// </summary>
        INetworkMessage UnarchiveData(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnarchiveDataMessage msg = new UnarchiveDataMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.UnarchiveData(msg.RepId, msg.RevIds);

            return new VoidMessage();
        }

        /// <summary>
        /// This lookup and the two after it share one request shape (RepId, BranchId) and one
        /// response type. They differ only in which handler method answers.
        /// </summary>
        INetworkMessage GetFirstChangesetOnBranch(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetFirstChangesetOnBranchMessage msg = new GetFirstChangesetOnBranchMessage();
            msg.Deserialize(reader);
            finished.Notify();

            Codice.CM.Common.ChangesetInfo cinfo = mItemHandler.GetFirstChangesetOnBranch(
                msg.RepId, msg.BranchId);

            return new ChangesetInfoResponseMessage
            {
                CsetInfo = cinfo
            };
        }

        INetworkMessage GetParentChangesetForBranch(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetParentChangesetForBranchMessage msg = new GetParentChangesetForBranchMessage();
            msg.Deserialize(reader);
            finished.Notify();

            ChangesetInfo cinfo = mItemHandler.GetParentChangesetForBranch(
                msg.RepId, msg.BranchId);

            return new ChangesetInfoResponseMessage
            {
                CsetInfo = cinfo
            };
        }

        INetworkMessage GetLastChangesetOnBranch(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastChangesetOnBranchMessage msg = new GetLastChangesetOnBranchMessage();
            msg.Deserialize(reader);
            finished.Notify();

            ChangesetInfo cinfo = mItemHandler.GetLastChangesetOnBranch(
                msg.RepId, msg.BranchId);

            return new ChangesetInfoResponseMessage
            {
                CsetInfo = cinfo
            };
        }

        /// <summary>
        /// Returns a changeset's tree for CmPath, shaped by TreeOptions, as a single
        /// SerializedTreeNode.
        /// </summary>
        INetworkMessage GetChangesetTree(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeMessage msg = new GetChangesetTreeMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNode serNode = mItemHandler.GetChangesetTree(
                msg.RepId, msg.CsetNumber, msg.CmPath, msg.TreeOptions);

            return new SerializedTreeNodeResponseMessage
            {
                TreeNode = serNode
            };
        }

        /// <summary>
        /// Same inputs as GetChangesetTree plus cloaking inputs: rules, a mount path and options,
        /// all passed to the handler unchanged.
        /// </summary>
        INetworkMessage GetChangesetCloakedTree(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetCloakedTreeMessage msg = new GetChangesetCloakedTreeMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNode serNode = mItemHandler.GetChangesetCloakedTree(
                msg.RepId, msg.CsetNumber, msg.CmPath,
                msg.TreeOptions, msg.CloakedRules, msg.MountPath, msg.CloakedOptions);

            return new SerializedTreeNodeResponseMessage
            {
                TreeNode = serNode
            };
        }

        /// <summary>
        /// Unlike the changeset-number variant, this returns a SerializedSelectorContent rather
        /// than a SerializedTreeNode, so it has its own response type.
        /// </summary>
        INetworkMessage GetLastChangesetTreeOnBranch(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastChangesetTreeOnBranchMessage msg = new GetLastChangesetTreeOnBranchMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedSelectorContent selectorContent = mItemHandler.GetLastChangesetTreeOnBranch(
                msg.RepId, msg.BranchId, msg.CmPath, msg.TreeOptions);

            return new SerializedSelectorContentResponseMessage
            {
                SelectorContent = selectorContent
            };
        }

        /// <summary>
        /// Cloaked counterpart of GetLastChangesetTreeOnBranch: it adds the same three cloaking
        /// inputs and keeps the selector-content response.
        /// </summary>
        INetworkMessage GetLastChangesetCloakedTreeOnBranch(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastChangesetCloakedTreeOnBranchMessage msg = new GetLastChangesetCloakedTreeOnBranchMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedSelectorContent selectorContent = mItemHandler.GetLastChangesetCloakedTreeOnBranch(
                msg.RepId, msg.BranchId, msg.CmPath, msg.TreeOptions,
                msg.CloakedRules, msg.MountPath, msg.CloakedOptions);

            return new SerializedSelectorContentResponseMessage
            {
                SelectorContent = selectorContent
            };
        }

        /// <summary>
        /// Takes a revision id and options. The ByRevSpec variant below takes a spec string in
        /// place of the id, and both reply with a SerializedTreeNodeResponseMessage.
        /// </summary>
        INetworkMessage GetChangesetTreeForRevision(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeForRevisionMessage msg = new GetChangesetTreeForRevisionMessage();
            msg.Deserialize(reader);
            finished.Notify();

            var serNode = mItemHandler.GetChangesetTreeForRevision(msg.RepId, msg.RevId, msg.Options);

            return new SerializedTreeNodeResponseMessage
            {
                TreeNode = serNode
            };
        }

        INetworkMessage GetChangesetTreeForRevisionByRevSpec(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeForRevisionByRevSpecMessage msg = new GetChangesetTreeForRevisionByRevSpecMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNode serNode = mItemHandler.GetChangesetTreeForRevisionByRevSpec(msg.RepId, msg.RevSpec, msg.Options);

            return new SerializedTreeNodeResponseMessage
            {
                TreeNode = serNode
            };
        }

        /// <summary>
        /// Combines the revision-spec lookup with the cloaking inputs used by
        /// GetChangesetCloakedTree; the response is a single tree node.
        /// </summary>
        INetworkMessage GetChangesetCloakedTreeForRevisionByRevSpec(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetCloakedTreeForRevisionByRevSpecMessage msg = new GetChangesetCloakedTreeForRevisionByRevSpecMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNode serNode = mItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                msg.RepId, msg.RevSpec, msg.CmPath,
                msg.TreeOptions, msg.CloakedRules, msg.MountPath, msg.CloakedOptions);

            return new SerializedTreeNodeResponseMessage
            {
                TreeNode = serNode
            };
        }

        /// <summary>
        /// Takes only a repository and a changeset id, with no path, options or cloaking rules, and
        /// returns a SerializedTreeNode.
        /// </summary>
        INetworkMessage GetPartialChangesetTree(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPartialChangesetTreeMessage msg = new GetPartialChangesetTreeMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNode serNode = mItemHandler.GetPartialChangesetTree(msg.RepId, msg.CsetId);

            return new SerializedTreeNodeResponseMessage
            {
                TreeNode = serNode
            };
        }

        /// <summary>
        /// Asks the handler for Size new ids in the repository. The result is an untyped IList and
        /// goes into the response as is.
        /// </summary>
        INetworkMessage GetNewRepositoryIds(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNewRepositoryIdsMessage msg = new GetNewRepositoryIdsMessage();
            msg.Deserialize(reader);
            finished.Notify();

            System.Collections.IList ids = mItemHandler.GetNewRepositoryIds(
                msg.RepId, msg.Size);

            return new NewRepositoryIdsResponseMessage
            {
                NewRepositoryIds = ids
            };
        }

        /// <summary>
        /// Compares a source and destination changeset under the given Flags; all three diff
        /// methods reply with a DiffResultResponseMessage.
        /// </summary>
        INetworkMessage Diff(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DiffMessage msg = new DiffMessage();
            msg.Deserialize(reader);
            finished.Notify();

            DiffResult diffResult = mItemHandler.Diff(
                msg.RepId, msg.SrcCsetId, msg.DstCsetId, msg.Flags);

            return new DiffResultResponseMessage { DiffResult = diffResult };
        }

        /// <summary>
        /// Adds a changed tree for each side next to the two changeset ids that Diff uses; the
        /// flags and response type stay the same.
        /// </summary>
        INetworkMessage DiffWithChanges(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DiffWithChangesMessage msg = new DiffWithChangesMessage();
            msg.Deserialize(reader);
            finished.Notify();

            DiffResult diffResult = mItemHandler.DiffWithChanges(
                msg.RepId, msg.SrcCsetId, msg.DstCsetId,
                msg.SrcChangedTree, msg.DstChangedTree, msg.Flags);

            return new DiffResultResponseMessage { DiffResult = diffResult };
        }

        /// <summary>
        /// Adds a CmPath to the Diff inputs so the handler compares the two changesets for that
        /// path only.
        /// </summary>
        INetworkMessage SubtreeDiff(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SubTreeDiffMessage msg = new SubTreeDiffMessage();
            msg.Deserialize(reader);
            finished.Notify();

            DiffResult diffResult = mItemHandler.SubtreeDiff(
                msg.RepId, msg.SrcCsetId, msg.DstCsetId,
                msg.CmPath, msg.Flags);

            return new DiffResultResponseMessage { DiffResult = diffResult };
        }

        /// <summary>
        /// Forwards the changeset id and the target branch id; the reply carries no result, so a
        /// failure reaches the client only as an exception.
        /// </summary>
        INetworkMessage MoveChangeset(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            MoveChangesetMessage msg = new MoveChangesetMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.MoveChangeset(msg.RepId, msg.ChangesetId, msg.BranchId);

            return new VoidMessage();
        }

        /// <summary>
        /// Unlike the other write requests, this returns the handler's success flag in a
        /// BoolResponseMessage rather than a VoidMessage, so a false result reaches the client as a
        /// value.
        /// </summary>
        INetworkMessage DeleteChangeset(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteChangesetMessage msg = new DeleteChangesetMessage();
            msg.Deserialize(reader);
            finished.Notify();

            bool bOk = mItemHandler.DeleteChangeset(msg.RepId, msg.ChangesetId);

            return new BoolResponseMessage { Response = bOk };
        }

        /// <summary>
        /// The emptiness condition is left to the handler; this stub only forwards the repository
        /// id and the UTC tick value.
        /// </summary>
        INetworkMessage ResetRepositoryDateIfEmpty(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ResetRepositoryDateIfEmptyMessage msg = new ResetRepositoryDateIfEmptyMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.ResetRepositoryDateIfEmpty(msg.RepId, msg.UtcTimeTicks);

            return new VoidMessage();
        }

        /// <summary>
        /// Returns the handler's list of heads through the same List cast as
        /// GetChangesetsInfoByGuids, so the same type rule applies.
        /// </summary>
        INetworkMessage GetNotMergedHeadsOnBranch(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNotMergedHeadsOnBranchMessage msg = new GetNotMergedHeadsOnBranchMessage();
            msg.Deserialize(reader);
            finished.Notify();

            var changesets = mItemHandler.GetNotMergedHeadsOnBranch(
                msg.RepId, msg.BranchId);

            return new ChangesetInfoListResponseMessage
            {
                ChangesetsInfo =
                    (System.Collections.Generic.List<ChangesetInfo>)changesets
            };
        }

        /// <summary>
        /// Passes the base changesets and the heads from the request together, and returns the
        /// handler's list through the same List cast.
        /// </summary>
        INetworkMessage GetUnlinkedFromBaseChangesets(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetUnlinkedFromBaseChangesetMessage msg = new GetUnlinkedFromBaseChangesetMessage();
            msg.Deserialize(reader);
            finished.Notify();

            var changesets = mItemHandler.GetUnlinkedFromBaseChangesets(
                msg.RepId, msg.BaseCsets, msg.Heads);

            return new ChangesetInfoListResponseMessage
            {
                ChangesetsInfo =
                (System.Collections.Generic.List<ChangesetInfo>)changesets
            };
        }

        /// <summary>
        /// Asks for merge links starting from a UTC tick value; the resulting list goes into the
        /// response unchanged.
        /// </summary>
        INetworkMessage GetMergeLinks(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMergeLinksMessage msg = new GetMergeLinksMessage();
            msg.Deserialize(reader);
            finished.Notify();

            var links = mItemHandler.GetMergeLinks(msg.RepId, msg.FromUtcTicks);

            return new MergeLinkListResponseMessage
            {
                MergeLinks = links
            };
        }

        /// <summary>
        /// Identifies the tree through a merge source and an item id rather than a repository and
        /// changeset number.
        /// </summary>
        INetworkMessage GetChangesetTreeForVirtualRevision(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeForVirtualRevisionMessage msg = new GetChangesetTreeForVirtualRevisionMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedTreeNode node = mItemHandler.GetChangesetTreeForVirtualRevision(
                msg.MergeSource, msg.ItemId);

            return new SerializedTreeNodeResponseMessage
            {
                TreeNode = node
            };
        }

        /// <summary>
        /// Maps object ids to GUIDs in one call; the array is returned exactly as the handler
        /// produced it.
        /// </summary>
        INetworkMessage GetObjectGuids(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectGuidsMessage msg = new GetObjectGuidsMessage();
            msg.Deserialize(reader);
            finished.Notify();

            System.Guid[] guids = mItemHandler.GetObjectGuids(msg.RepId, msg.ObjIds);

            return new GuidArrayResponseMessage { GUIDs = guids };
        }

        /// <summary>
        /// Looks the rule up by repository name, not by repository id as the other requests do.
        /// </summary>
        INetworkMessage GetLockRule(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLockRuleMessage msg = new GetLockRuleMessage();
            msg.Deserialize(reader);
            finished.Notify();

            LockRule lockRule = mItemHandler.GetLockRule(msg.RepName);

            LockRuleResponseMessage msgResponse = new LockRuleResponseMessage();
            // Only a request with Version 0 forces the response to Version 0. For any other
            // request version, the response keeps whatever Version its constructor gave it, so a
            // version-0 client always gets a version-0 reply.
            if (msg.Version == 0)
                msgResponse.Version = 0;

            msgResponse.LockRule = lockRule;
            return msgResponse;
        }

        /// <summary>
        /// DryRun is passed to the handler, but the stub replies with a VoidMessage either way, so
        /// the response reports nothing about the dry run's outcome.
        /// </summary>
        INetworkMessage AddLockRule(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddLockRuleMessage msg = new AddLockRuleMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.AddLockRule(msg.RepId, msg.NewRule, msg.DryRun);

            return new VoidMessage();
        }

        /// <summary>
        /// Sends the lock source from the request to the handler's LockExtendedItems; the reply
        /// carries no result.
        /// </summary>
        INetworkMessage LockExtendedItems(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            LockExtendedItemsMessage msg = new LockExtendedItemsMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.LockExtendedItems(msg.RepId, msg.LockSource);

            return new VoidMessage();
        }

        /// <summary>
        /// Passes a lock server and the lock items along with the repository id, and replies with a
        /// VoidMessage.
        /// </summary>
        INetworkMessage UnlockItems(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnlockItemsMessage msg = new UnlockItemsMessage();
            msg.Deserialize(reader);
            finished.Notify();

            mItemHandler.UnlockItems(
                msg.RepId, msg.LockServer, msg.LockItems);

            return new VoidMessage();
        }

        /// <summary>
        /// Requests merges for one object by id and object type, filtered by MergeChangeType, and
        /// returns the serialized result unchanged.
        /// </summary>
        INetworkMessage GetRevisionMerges(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionMergesMessage msg = new GetRevisionMergesMessage();
            msg.Deserialize(reader);
            finished.Notify();

            SerializedRevisionMerges serRevMerges = mItemHandler.GetRevisionMerges(
                msg.RepId,
                msg.ObjId,
                msg.ObjectType,
                msg.MergeChangeType);

            return new SerializedRevisionMergesResponseMessage
            {
                RevisionMerges = serRevMerges
            };
        }

        /// <summary>
        /// Set once in the constructor and read only by Handles.
        /// </summary>
        MethodRange mMethodRange;
        /// <summary>
        /// Receives every request this stub decodes; it is never replaced after construction.
        /// </summary>
        IItemHandler mItemHandler;
    }
}
