using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.CM.Server.Checkin;
using Codice.CM.Server.Replication;
using Codice.CM.Server.Triggers;
using SecurityManager;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Server.WebSockets;
using Codice.CM.Data;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server
{
    /// <summary>
    /// The class itself holds no handler state beyond the inherited handler fields; apart from
    /// Clone, which copies every handler reference into a new instance, no method here assigns
    /// them, so each call is served by whatever handlers the instance was given.
    /// </summary>
    public class TriggerInterceptor : BaseInterceptor,
                                                      IItemHandler,
                                                      IRepositoryHandler,
                                                      IBranchHandler,
                                                      IMarkerHandler,
                                                      ILinkHandler,
                                                      ISecurityHandler,
                                                      IInfoHandler,
                                                      IReplicationHandler,
                                                      IAttributeHandler,
                                                      ITriggerHandler,
                                                      IReviewHandler,
                                                      ILockHandler,
                                                      IInternalServerHandler,
                                                      IForwardHandler,
                                                      ICloneable
    {
        #region IItemHandler Members

        /// <summary>
        /// Read-only diff between two changesets; no trigger applies, so the only added behaviour
        /// is the security hook around the item handler's result, which is returned unchanged.
        /// </summary>
        public DiffResult Diff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags)
        {
            // Only CmSecurityException is caught in these wrappers; any other exception from the
            // handler leaves the method untouched and runs no trigger at all.
            try
            {
                return mItemHandler.Diff(
                    repId, srcCsetId, dstCsetId, flags);
            }
            catch (CmSecurityException e)
            {
                // Security triggers run first so they observe the failed access, and then the same
                // exception object is rethrown so the caller still receives the security error.
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same read as Diff, but the client also supplies the changed trees for both ends; the
        /// serialized wrappers pass to the handler as received, with no unwrapping or checks at
        /// this layer.
        /// </summary>
        public DiffResult DiffWithChanges(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            SerializedTreeChangedNode srcChangedTree,
            SerializedTreeChangedNode dstChangedTree,
            DiffModifiers flags)
        {
            try
            {
                return mItemHandler.DiffWithChanges(
                    repId, srcCsetId, dstCsetId,
                    srcChangedTree, dstChangedTree, flags);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Diff limited to the subtree under cmPath; the path string is not validated here, so an
        /// empty or unknown path is for the handler to accept or reject.
        /// </summary>
        public DiffResult SubtreeDiff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags)
        {
            try
            {
                return mItemHandler.SubtreeDiff(
                    repId, srcCsetId, dstCsetId, cmPath, flags);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Permanently removes items; refused in either cloud mode before the handler or any
        /// security check is reached, so in those modes callers see NotSupportedException rather
        /// than a security failure.
        /// </summary>
        public void Obliterate(
            RepId repId,
            LongArray itemIds)
        {
            // Both cloud modes block this call; the same two-mode guard is repeated for archive
            // and unarchive, while some other operations block only Cloud1 or only Cloud2.
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The obliterate operation is not currently available " +
                    "in Plastic Cloud");
            }

            try
            {
                mItemHandler.Obliterate(
                    repId, itemIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Moves revision data described by the segments to the given volume; blocked in both cloud
        /// modes exactly like Obliterate, otherwise a plain pass-through with the security hook.
        /// </summary>
        public void ArchiveData(
            RepId repId,
            ArchiveSegment[] segments,
            Guid volume,
            string comment,
            string baseFileName)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The archive operation is not currently available " +
                    "in Plastic Cloud");
            }

            try
            {
                mItemHandler.ArchiveData(
                    repId, segments, volume, comment, baseFileName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Reverses ArchiveData for the listed revision ids; the cloud check precedes the try
        /// block, so the NotSupportedException never runs the security triggers.
        /// </summary>
        public void UnarchiveData(
            RepId repId,
            LongArray revIds)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The unarchive operation is not currently available " +
                    "in Plastic Cloud");
            }

            try
            {
                mItemHandler.UnarchiveData(repId, revIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Single revision lookup; returns the handler's RevisionInfo as is, including whatever it
        /// yields for an unknown id.
        /// </summary>
        public RevisionInfo GetRevisionInfo(
            RepId repId,
            long revisionId)
        {
            try
            {
                return mItemHandler.GetRevisionInfo(repId, revisionId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Batch lookup; the id list is passed through without copying or filtering, so an empty
        /// list or duplicate ids reach the handler unchanged.
        /// </summary>
        public RevisionInfoArray GetRevisionsInfo(
            RepId repId,
            List<long> revisionIds)
        {
            try
            {
                return mItemHandler.GetRevisionsInfo(repId, revisionIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Data reads carry no triggers; dataType and segment are forwarded so the handler picks
        /// which stored data and which part of it to return.
        /// </summary>
        public DataPacket GetObjectData(
            RepId repId,
            long objId,
            EnumDataType dataType,
            ulong segment)
        {
            try
            {
                return mItemHandler.GetObjectData(
                    repId, objId, dataType, segment);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Batch form of GetObjectData; revIds, types and segments are handed on together without
        /// any length check at this layer.
        /// </summary>
        public DataPacket GetObjectsData(
            RepId repId,
            LongArray revIds,
            EnumDataType[] types,
            ULongArray segments)
        {
            try
            {
                return mItemHandler.GetObjectsData(
                    repId, revIds, types, segments);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Writes object data through the item handler; like the other data writes it runs no
        /// trigger, only the security hook.
        /// </summary>
        public void SetObjectData(
            RepId repId,
            long objId,
            BaseObjectDataInfo data,
            ulong segment)
        {
            try
            {
                mItemHandler.SetObjectData(
                    repId, objId, data, segment);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// objIds, datas and segments are forwarded as received; matching their lengths and order
        /// is left to the handler.
        /// </summary>
        public void SetObjectsData(
            RepId repId,
            LongArray objIds,
            BaseObjectDataInfo[] datas,
            ULongArray segments)
        {
            try
            {
                mItemHandler.SetObjectsData(
                    repId, objIds, datas, segments);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Removes stored file data for the given objects; no removal trigger fires here, unlike
        /// branch, marker or changeset deletion.
        /// </summary>
        public void RemoveFilesData(
            RepId repId,
            LongArray objIds)
        {
            try
            {
                mItemHandler.RemoveFilesData(
                    repId, objIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lists the children of a directory revision; read-only, so only the security hook is
        /// added.
        /// </summary>
        public ChildItem[] GetRevisionChildren(
            RepId repId,
            long directoryRevisionId)
        {
            try
            {
                return mItemHandler.GetRevisionChildren(
                    repId, directoryRevisionId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Dry-run checkin: runs the add-item before-triggers on the changed tree so a rejecting
        /// trigger stops the attempt before the handler evaluates it, but no checkin triggers, no
        /// web socket notice and no after-trigger registration happen.
        /// </summary>
        public CheckinException[] TryCheckIn(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            TryCheckinSource tryCiSource)
        {
            try
            {
                // changedTree.Data is cast with as, so if it is not a TreeChangedNode the triggers
                // receive null rather than the call failing here.
                TriggerManager.RunAddItemBeforeTriggers(
                    changedTree.Data as TreeChangedNode,
                    tryCiSource.comment);

                // Only reached when the add-item triggers returned normally; the handler's list of
                // checkin exceptions is returned unchanged.
                return mItemHandler.TryCheckIn(
                    repId, brId, changedTree, tryCiSource);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Checkin used by a server-side merge-to; it reuses the private CheckIn so
        /// before-triggers, the web socket notice and after-trigger queueing all apply, but unlike
        /// the public CheckIn it does not register the transaction with
        /// MultiIntanceRunningOperation.
        /// </summary>
        CheckInResult IInternalServerHandler.InternalCheckInForServerMergeTo(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            CheckinSource ciSource,
            Guid triggerTransaction)
        {
            // Guid.Empty means the caller supplied no trigger transaction, so the call context's
            // transaction is used as the key under which any after-triggers are queued.
            if (triggerTransaction.Equals(Guid.Empty))
            {
                triggerTransaction =
                    CmCallContext.Current.GetCurrentTransaction();
            }

            // Passes the chosen transaction id on; ProcessAfterCheckin later stores pending
            // triggers under exactly this id.
            return CheckIn(
                repId, brId, changedTree, ciSource, triggerTransaction);
        }

        /// <summary>
        /// Client checkin entry: takes the transaction id from the call context and, on a
        /// multi-instance server, registers it so that later commit, rollback and status calls for
        /// that id are recognised by this instance instead of being forwarded to peers.
        /// </summary>
        public CheckInResult CheckIn(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            CheckinSource ciSource)
        {
            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            // Registration happens before any trigger or handler work, so even a checkin that
            // later fails is known locally when its rollback arrives.
            if (ServerConf.Get().IsMultiInstanceServer())
                MultiIntanceRunningOperation.RegisterOperation(trId);

            // The same id that was registered is the one used for the pending after-triggers,
            // keeping routing and trigger lookup on a single key.
            return CheckIn(repId, brId, changedTree, ciSource, trId);
        }

        /// <summary>
        /// Shared checkin path: compute tree operations and run checkin before-triggers, call the
        /// handler, send the new-changeset web socket notice, then queue after-triggers and record
        /// on the result whether any were queued.
        /// </summary>
        CheckInResult CheckIn(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            CheckinSource ciSource,
            Guid triggerTransaction)
        {
            // IsShelve treats a branch id of -1 as a shelve; shelving is refused only in Cloud1,
            // so Cloud2 and non-cloud servers go on.
            if (IsShelve(brId) && ServerConf.Get().IsCloud1())
            {
                throw new NotSupportedException(
                    "The shelve operation is not currently available " +
                    "in Plastic Cloud 1");
            }

            try
            {
                // One OperationsInTree instance must carry through both phases:
                // ProcessBeforeCheckin fills it from the changed tree and ProcessAfterCheckin
                // reads the added and checked-in items from it after the handler has run.
                OperationsInTree opAggregator = new OperationsInTree();

                // A missing merge-link wrapper becomes an empty array, so the cleaning step and
                // the checkin triggers never receive null.
                PendingMergeLink[] pendingMergeLinks =
                    ciSource.pendingMergeLinks != null
                        ? ciSource.pendingMergeLinks.Data
                        : new PendingMergeLink[0];

                // Only this cleaned array reaches the triggers; the handler still receives the
                // original ciSource with its own merge links.
                pendingMergeLinks =
                    CheckinHackOptions.GetCleanMergeLinks(pendingMergeLinks);

                // Before-triggers run ahead of the handler call, so a trigger that throws aborts
                // the checkin before anything is written.
                ProcessBeforeCheckin(repId, brId, opAggregator,
                    changedTree.Data as TreeChangedNode,
                    ciSource.comment,
                    pendingMergeLinks);

                // If the handler throws, neither the web socket notice nor the after-trigger
                // queueing below runs.
                CheckInResult result = mItemHandler.CheckIn(
                    repId, brId, changedTree, ciSource);

                // The notice is sent after the handler succeeds but before after-triggers are
                // queued, so listeners hear of the new changesets even when no after-trigger
                // exists.
                WebSocketNotifier.NotifyNewChangesets(repId, brId);

                // HasAfterTrigger is true only when ProcessAfterCheckin found configured add or
                // checkin after-triggers and queued them under triggerTransaction; otherwise it is
                // false.
                result.HasAfterTrigger = ProcessAfterCheckin(
                    repId, brId, triggerTransaction,
                    opAggregator, result, ciSource.comment);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Checkin from an existing root revision id rather than a changed tree: registers the
        /// transaction for multi-instance routing like the tree-based form, but runs no checkin
        /// triggers and sends no web socket notice.
        /// </summary>
        public CheckInResult CheckIn(
            RepId repId,
            long brId,
            long rootRevId,
            CheckinSource ciSource)
        {
            // Same registration as the other public CheckIn, done before the handler call so the
            // transaction is known here whatever the outcome.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                MultiIntanceRunningOperation.RegisterOperation(
                    CmCallContext.Current.GetCurrentTransaction());
            }

            try
            {
                return mItemHandler.CheckIn(repId, brId, rootRevId, ciSource);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Revision history of one item, returned from the handler unchanged; read-only, so only
        /// the security hook is added.
        /// </summary>
        public HistoryBase[] GetRevisionHistory(
            RepId repId,
            long itemId)
        {
            try
            {
                return mItemHandler.GetRevisionHistory(repId, itemId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Always throws a plain Exception without reaching the handler; because it is not a
        /// CmSecurityException and there is no try block, no security trigger runs.
        /// </summary>
        public HistoryBase[] GetRevisionTree(
            RepId repId,
            long itemId)
        {
            throw new Exception(
                "The revision tree operation is not available anymore.");
        }

        /// <summary>
        /// Annotation for one revision; the RevisionInfo carries the repository and revision, so
        /// there is no separate repository argument to forward.
        /// </summary>
        public AnnotateNode GetAnnotate(RevisionInfo revInfo)
        {
            try
            {
                return mItemHandler.GetAnnotate(revInfo);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Annotation graph restricted to changes on the given branch; all four ids pass through to
        /// the item handler unchanged.
        /// </summary>
        public AnnotateNode GetAnnotateGraphForBranchDifferences(
            RepId repId,
            long brId,
            long itemId,
            long revId)
        {
            try
            {
                return mItemHandler.GetAnnotateGraphForBranchDifferences(
                    repId, brId, itemId, revId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Annotation graph restricted to changes in one changeset; same pass-through as the branch
        /// variant.
        /// </summary>
        public AnnotateNode GetAnnotateGraphForChangesetDifferences(
            RepId repId,
            long csetId,
            long itemId,
            long revId)
        {
            try
            {
                return mItemHandler.GetAnnotateGraphForChangesetDifferences(
                    repId, csetId, itemId, revId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Single item lookup; the handler's ItemInfo, or whatever it yields for an unknown id, is
        /// returned as is.
        /// </summary>
        public ItemInfo GetItemInfo(
            RepId repId,
            long itemId)
        {
            try
            {
                return mItemHandler.GetItemInfo(repId, itemId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns names for the given item ids in the form the handler builds; no lookup or
        /// caching happens here.
        /// </summary>
        public string[] GetLastItemNames(
            RepId repId,
            LongArray itemIds)
        {
            try
            {
                return mItemHandler.GetLastItemNames(repId, itemIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// The query text is forwarded as received; parsing, validation and the shape of the
        /// returned object all belong to the handler.
        /// </summary>
        public object ExecuteQuery(
            RepId repId,
            string query)
        {
            try
            {
                return mItemHandler.ExecuteQuery(repId, query);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// The two UTC tick values bound the time window and stage is forwarded untouched; no range
        /// check is made here, so an inverted window reaches the handler.
        /// </summary>
        public object GetReleaseDiagramInfo(
            RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            int stage)
        {
            try
            {
                return mItemHandler.GetReleaseDiagramInfo(
                    repId, utcStartTicks, utcEndTicks, stage);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Branch explorer data for the UTC tick window; read-only, wrapped only by the security
        /// hook.
        /// </summary>
        public BranchExplorerData GetBranchExplorer(
            RepId repId,
            long utcStartTicks,
            long utcEndTicks)
        {
            try
            {
                return mItemHandler.GetBranchExplorer(repId, utcStartTicks, utcEndTicks);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Single-repository query; the Query object is forwarded unchanged.
        /// </summary>
        public object ExecuteSimpleQuery(
            RepId repId,
            Query query)
        {
            try
            {
                return mItemHandler.ExecuteSimpleQuery(repId, query);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Multi-repository form: both arrays are forwarded together in one handler call, and the
        /// handler's object array is returned as is.
        /// </summary>
        public object[] ExecuteSimpleQuery(
            RepIdArray repIds,
            Query[] queries)
        {
            try
            {
                return mItemHandler.ExecuteSimpleQuery(repIds, queries);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Blocked only in Cloud1; Cloud2 and other servers forward the revision type change to the
        /// handler with no trigger.
        /// </summary>
        public void ChangeRevisionType(
            RepId repId,
            long itemId,
            EnumRevisionType type)
        {
            // The refusal sits outside the try block, so it never runs the security triggers.
            if (ServerConf.Get().IsCloud1())
                throw new NotSupportedException(
                    "Changing the revision type is not currently available " +
                    "in Plastic Cloud");

            try
            {
                mItemHandler.ChangeRevisionType(
                    repId, itemId, type);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Changeset lookup by number with multi-instance routing: single-instance servers,
        /// implicit transactions and locally registered operations go straight to the handler;
        /// otherwise each other instance is asked first and the first non-null answer wins.
        /// </summary>
        ChangesetInfo IItemHandler.GetChangesetInfo(
            RepId repId,
            long csNumber)
        {
            // On a single-instance server there is nobody else to ask, so the lookup is always
            // local.
            if (!ServerConf.Get().IsMultiInstanceServer())
                return DoGetChangesetInfoByNumber(repId, csNumber, mItemHandler);

            // The routing key is the call context's transaction, not a parameter.
            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            // Implicit transactions and operations registered in this instance are served here
            // without contacting peers.
            if (TransactionManager.IsImplicitTransaction(trId)
                || MultiIntanceRunningOperation.IsKnownOperation(trId))
                return DoGetChangesetInfoByNumber(repId, csNumber, mItemHandler);

            // it's rare that we will find the transaction here
            // let's try it in the other instances first
            foreach (IForwardHandler handler in
                     ServiceGarage.Get().GetForwardServiceFromOtherIntances())
            {
                // A peer returns null when it does not own the current transaction, so the loop
                // moves on to the next instance.
                ChangesetInfo result = handler.TryGetChangesetInfo(
                    repId, csNumber);
                // The first peer that answers ends the search; later instances are not asked.
                if (result != null)
                    return result;
            }

            // Reached when every peer returned null or none exists; the local handler then gives
            // the final answer or throws.
            return DoGetChangesetInfoByNumber(repId, csNumber, mItemHandler);
        }

        /// <summary>
        /// Peer entry point: answers only when this instance registered the current transaction,
        /// and returns null otherwise so the asking instance tries the next one.
        /// </summary>
        ChangesetInfo IForwardHandler.TryGetChangesetInfo(
            RepId repId,
            long csNumber)
        {
            // Checks the current call's transaction rather than an argument, so it depends on the
            // forwarded call carrying that transaction in its context.
            if (!MultiIntanceRunningOperation.IsKnownOperation(
                    CmCallContext.Current.GetCurrentTransaction()))
                return null;

            // present. let's continue
            return DoGetChangesetInfoByNumber(repId, csNumber, mItemHandler);
        }

        /// <summary>
        /// Batch lookup by numbers; unlike the single-number lookup it does not go through
        /// multi-instance routing and always asks the local handler.
        /// </summary>
        public List<ChangesetInfo> GetChangesetsInfo(
            RepId repId,
            List<long> csNumbers)
        {
            try
            {
                return mItemHandler.GetChangesetsInfo(repId, csNumbers);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by changeset GUID; no multi-instance routing applies to this overload.
        /// </summary>
        public ChangesetInfo GetChangesetInfo(
            RepId repId,
            Guid csGuid)
        {
            try
            {
                return mItemHandler.GetChangesetInfo(repId, csGuid);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Private helper used by DeleteChangeset; it goes to the item handler directly, so the
        /// multi-instance routing of the explicit interface method is bypassed.
        /// </summary>
        ChangesetInfo GetChangesetInfo(
            RepId repId,
            long changesetId)
        {
            try
            {
                return mItemHandler.GetChangesetInfo(repId, changesetId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Updates a repository object's stored info; no trigger fires for this change.
        /// </summary>
        public void UpdateObject(
            RepId repId,
            RepObjectInfo repObjInfo)
        {
            try
            {
                mItemHandler.UpdateObject(repId, repObjInfo);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Resolves a revision spec to a RevisionInfo; the spec is forwarded unchanged.
        /// </summary>
        public RevisionInfo ResolveRevSpec(
            RepId repId,
            RevSpec spec)
        {
            try
            {
                return mItemHandler.ResolveRevSpec(repId, spec);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// The merge is always calculated; before-merge triggers run only when the options include
        /// StartingMerge, and they run after the calculation so they can inspect the computed
        /// result.
        /// </summary>
        public MergeResult CalculateMerge(
            SerializedMergeSource mergeSource)
        {
            try
            {
                // Calculated first, so the work is done even when a trigger then rejects it by
                // throwing.
                MergeResult result = mItemHandler.CalculateMerge(mergeSource);

                // Without StartingMerge the calculation result is returned with no trigger at all.
                if (!MergeOptionsChecker.IsOptionSet(
                        mergeSource.Data.mergeOptions,
                        MergeOptions.StartingMerge))
                    return result;

                // If a trigger throws here the result is discarded and the exception reaches the
                // caller.
                TriggerManager.RunBeforeMergeTriggers(
                    mergeSource.Data, result);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Internal merge-to calculation for xlinks; before-merge-to triggers run unconditionally,
        /// but only after the handler has calculated the merge.
        /// </summary>
        public CalculateMergeResult InternalCalculateMergeToForXlink(
            MergeSource mergeSource)
        {
            try
            {
                CalculateMergeResult result =
                    mItemHandler.InternalCalculateMergeToForXlink(mergeSource);

                // The triggers receive the MergeSource itself, not the calculated result.
                TriggerManager.RunBeforeMergeToTriggers(mergeSource);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Server-side merge: registers the transaction for multi-instance routing, runs
        /// before-merge-to triggers only when no previously solved conflicts are attached, then
        /// lets the handler merge; no after-trigger runs here.
        /// </summary>
        public MergeToResult MergeTo(
            SerializedMergeSource mergeSource,
            string comment)
        {
            // Registered before triggers run, so a rejected merge still leaves its transaction
            // known to this instance for rollback routing.
            if (ServerConf.Get().IsMultiInstanceServer())
                MultiIntanceRunningOperation.RegisterOperation(
                    CmCallContext.Current.GetCurrentTransaction());

            try
            {
                // When PreviousSolvedConflicts is set the triggers are skipped, so a call carrying
                // solved conflicts does not run them a second time.
                if (mergeSource.Data.PreviousSolvedConflicts == null)
                    TriggerManager.RunBeforeMergeToTriggers(mergeSource.Data);

                // The handler's result is returned unchanged; any checkin it performs reaches the
                // private CheckIn only through InternalCheckInForServerMergeTo.
                MergeToResult result = mItemHandler.MergeTo(
                    mergeSource, comment);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Moves a changeset to another branch; blocked only in Cloud1, and no trigger fires for
        /// the move.
        /// </summary>
        public void MoveChangeset(
            RepId repId,
            long changesetId,
            long branchId)
        {
            if (ServerConf.Get().IsCloud1())
                throw new NotSupportedException(
                    "Moving a changeset is not currently available " +
                    "in Plastic Cloud");

            try
            {
                mItemHandler.MoveChangeset(repId, changesetId, branchId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Loads the changeset before deleting it so before and after triggers both receive the
        /// same snapshot; the handler's boolean is returned only after the after-triggers have run.
        /// </summary>
        public bool DeleteChangeset(
            RepId repId,
            long changesetId)
        {
            try
            {
                // Read ahead of the delete so the after-triggers still have the changeset's data
                // once it is gone.
                ChangesetInfo changesetInfo = GetChangesetInfo(
                    repId, changesetId);

                // A before-trigger that throws stops the deletion; the handler is never called.
                TriggerManager.RunRemoveChangesetTriggers(
                    EnumTriggerEventType.before, changesetInfo);

                // If the handler throws, the after-triggers below are skipped.
                bool isResult = mItemHandler.DeleteChangeset(repId, changesetId);

                // After-triggers run whatever boolean the handler returned, including false.
                TriggerManager.RunRemoveChangesetTriggers(
                    EnumTriggerEventType.after, changesetInfo);

                return isResult;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Forwards the timestamp reset; whether the repository counts as empty is decided by the
        /// handler.
        /// </summary>
        public void ResetRepositoryDateIfEmpty(
            RepId repId,
            ulong utcTimeTicks)
        {
            try
            {
                mItemHandler.ResetRepositoryDateIfEmpty(
                    repId, utcTimeTicks);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Tree of a changeset under cmpath shaped by options; read-only pass-through.
        /// </summary>
        public SerializedTreeNode GetChangesetTree(
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions options)
        {
            try
            {
                return mItemHandler.GetChangesetTree(
                    repId, csetNumber, cmpath, options);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Cloaked variant: the cloak rules, mount path and cloak options are forwarded as
        /// received, with no filtering at this layer.
        /// </summary>
        public SerializedTreeNode GetChangesetCloakedTree(
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions)
        {
            try
            {
                return mItemHandler.GetChangesetCloakedTree(
                    repId,
                    csetNumber,
                    cmpath,
                    treeOptions,
                    cloakedRules,
                    mountPath,
                    cloakedOptions);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Latest changeset on a branch, returned as the handler gives it.
        /// </summary>
        public ChangesetInfo GetLastChangesetOnBranch(
            RepId repId,
            long brId)
        {
            try
            {
                return mItemHandler.GetLastChangesetOnBranch(repId, brId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Changeset tree located through a revision id instead of a changeset number.
        /// </summary>
        public SerializedTreeNode GetChangesetTreeForRevision(
            RepId repId,
            long revId,
            TreeOptions options)
        {
            try
            {
                return mItemHandler.GetChangesetTreeForRevision(
                    repId, revId, options);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same as GetChangesetTreeForRevision but resolves the revision from a spec.
        /// </summary>
        public SerializedTreeNode GetChangesetTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            TreeOptions options)
        {
            try
            {
                return mItemHandler.GetChangesetTreeForRevisionByRevSpec(
                    repId, revSpec, options);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Cloaked form of the spec-based tree read; every argument passes straight through.
        /// </summary>
        public SerializedTreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            string cmPath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions)
        {
            try
            {
                return mItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                    repId,
                    revSpec,
                    cmPath,
                    treeOptions,
                    cloakedRules,
                    mountPath,
                    cloakedOptions);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Partial tree for one changeset, returned unchanged from the item handler.
        /// </summary>
        public SerializedTreeNode GetPartialChangesetTree(
            RepId repId,
            long csetId)
        {
            try
            {
                return mItemHandler.GetPartialChangesetTree(repId, csetId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Tree for a revision that exists only within a merge source; itemId selects the item.
        /// </summary>
        public SerializedTreeNode GetChangesetTreeForVirtualRevision(
            SerializedMergeSource mergeSource,
            long itemId)
        {
            try
            {
                return mItemHandler.GetChangesetTreeForVirtualRevision(
                    mergeSource, itemId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Maps object ids to GUIDs through the item handler; order and length of the result are
        /// the handler's.
        /// </summary>
        public Guid[] GetObjectGuids(
            RepId repId,
            LongArray objIds)
        {
            try
            {
                return mItemHandler.GetObjectGuids(repId, objIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Takes a repository name, not a RepId, and returns the handler's lock rule.
        /// </summary>
        public LockRule GetLockRule(
            string repname)
        {
            try
            {
                return mItemHandler.GetLockRule(repname);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// dryRun is forwarded; this layer behaves the same either way and runs no trigger.
        /// </summary>
        public void AddLockRule(
            RepId repId,
            string newRule,
            bool dryRun)
        {
            try
            {
                mItemHandler.AddLockRule(repId, newRule, dryRun);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Locks items described by lockSource; the lock calls run no trigger, only the security
        /// hook.
        /// </summary>
        public void LockItems(
            RepId repId,
            LockRepSource lockSource)
        {
            try
            {
                mItemHandler.LockItems(repId, lockSource);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Extended lock request; same handling as LockItems.
        /// </summary>
        public void LockExtendedItems(
            RepId repId,
            ExtendedLockRepSource lockSource)
        {
            try
            {
                mItemHandler.LockExtendedItems(repId, lockSource);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Unlocks the given items on the named lock server; forwarded unchanged.
        /// </summary>
        public void UnlockItems(
            RepId repId,
            string lockServer,
            LockRepItem[] lockItems)
        {
            try
            {
                mItemHandler.UnlockItems(repId, lockServer, lockItems);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Tree of the latest changeset on a branch, wrapped in a selector content object by the
        /// handler.
        /// </summary>
        public SerializedSelectorContent GetLastChangesetTreeOnBranch(
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions options)
        {
            try
            {
                return mItemHandler.GetLastChangesetTreeOnBranch(
                    repId, brId, cmpath, options);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Cloaked variant of GetLastChangesetTreeOnBranch; arguments pass through unchanged.
        /// </summary>
        public SerializedSelectorContent GetLastChangesetCloakedTreeOnBranch(
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions)
        {
            try
            {
                return mItemHandler.GetLastChangesetCloakedTreeOnBranch(
                    repId,
                    brId,
                    cmpath,
                    treeOptions,
                    cloakedRules,
                    mountPath,
                    cloakedOptions);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// First changeset on the branch given by id.
        /// </summary>
        public ChangesetInfo GetFirstChangesetOnBranch(
            RepId repId,
            long id)
        {
            try
            {
                return mItemHandler.GetFirstChangesetOnBranch(repId, id);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Changeset the branch given by id starts from, as reported by the handler.
        /// </summary>
        public ChangesetInfo GetParentChangesetForBranch(
            RepId repId,
            long id)
        {
            try
            {
                return mItemHandler.GetParentChangesetForBranch(repId, id);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Asks the handler for size new repository ids; the size is not checked here.
        /// </summary>
        public IList GetNewRepositoryIds(
            RepId repId,
            int size)
        {
            try
            {
                return mItemHandler.GetNewRepositoryIds(
                    repId, size);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Batch lookup by changeset GUIDs; the list is forwarded without de-duplication.
        /// </summary>
        public IList<ChangesetInfo> GetChangesetsInfo(
            RepId repId,
            IList<Guid> csets)
        {
            try
            {
                return mItemHandler.GetChangesetsInfo(
                    repId, csets);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Heads on the branch not yet merged, as computed by the handler.
        /// </summary>
        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(
            RepId repId,
            long brId)
        {
            try
            {
                return mItemHandler.GetNotMergedHeadsOnBranch(
                    repId, brId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Changesets reachable from heads but not linked from the base changesets, without walk
        /// options.
        /// </summary>
        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads)
        {
            try
            {
                return mItemHandler.GetUnlinkedFromBaseChangesets(
                    repId, baseCsets, heads);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same walk with options; the result type differs from the simpler overload.
        /// </summary>
        public ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options)
        {
            try
            {
                return mItemHandler.GetUnlinkedFromBaseChangesets(
                    repId, baseCsets, heads, options);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Merge links created since the given UTC ticks.
        /// </summary>
        public IList<MergeLink> GetMergeLinks(
            RepId repId,
            ulong fromUtcTicks)
        {
            try
            {
                return mItemHandler.GetMergeLinks(
                    repId, fromUtcTicks);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Merge information for one object, filtered by object type and change type.
        /// </summary>
        public SerializedRevisionMerges GetRevisionMerges(
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType)
        {
            try
            {
                return mItemHandler.GetRevisionMerges(
                    repId, objId, type, changeType);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        #endregion

        #region IRepositoryHandler Members

        /// <summary>
        /// Server-level info; no repository argument and no trigger.
        /// </summary>
        public RepositoryServerInfo GetRepositoryServerInfo()
        {
            try
            {
                return mRepHandler.GetRepositoryServerInfo();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Runs the server database check through the repository handler and returns its list of
        /// findings unchanged.
        /// </summary>
        public IList CheckRepositoryServerDB()
        {
            try
            {
                return mRepHandler.CheckRepositoryServerDB();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Per-repository database check; same pass-through as the server-wide check.
        /// </summary>
        public IList CheckRepositoryDB(
            RepId repId)
        {
            try
            {
                return mRepHandler.CheckRepositoryDB(repId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Existence check by name; returns the handler's boolean.
        /// </summary>
        public bool CheckRepositoryExists(
            string repositoryName)
        {
            try
            {
                return mRepHandler.CheckRepositoryExists(repositoryName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// The before-triggers receive only the requested name because no RepositoryInfo exists
        /// yet; the after-triggers also receive the name rather than the created info.
        /// </summary>
        public RepositoryInfo CreateRepository(string repositoryName)
        {
            try
            {
                // If a before-trigger throws, the repository is never created.
                TriggerManager.RunCreateRepositoryTriggers(
                    EnumTriggerEventType.before, repositoryName);

                RepositoryInfo repInfo =
                    mRepHandler.CreateRepository(repositoryName);

                // Skipped when CreateRepository throws, so after-triggers only ever see successful
                // creations.
                TriggerManager.RunCreateRepositoryTriggers(
                    EnumTriggerEventType.after, repositoryName);

                return repInfo;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Attaches an existing repository database under a name; whether this is allowed depends
        /// on the cloud mode, checked by CanAddRepository.
        /// </summary>
        public void AddRepository(
            string repositoryDb,
            string repositoryName)
        {
            // Refused in Cloud1 always, and in Cloud2 unless the name starts with the
            // deleted-repository prefix; the refusal is outside the try, so no security trigger
            // runs.
            if (!CanAddRepository(repositoryName))
            {
                throw new NotSupportedException(
                    "Repositories cannot be added in Plastic Cloud");
            }

            try
            {
                mRepHandler.AddRepository(
                    repositoryDb, repositoryName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Resolves the repository name before deletion so both trigger phases can report it;
        /// triggers receive the id and the name.
        /// </summary>
        public void DeleteRepository(RepId repositoryId)
        {
            try
            {
                // GetRepositoryName asks the repository handler registered in ServiceGarage, not
                // mRepHandler, and yields an empty string when the id is unknown.
                string repositoryName = GetRepositoryName(repositoryId);

                TriggerManager.RunRemoveRepositoryTriggers(
                    EnumTriggerEventType.before, repositoryId, repositoryName);

                // If deletion throws, the after-triggers are skipped.
                mRepHandler.DeleteRepository(repositoryId);

                TriggerManager.RunRemoveRepositoryTriggers(
                    EnumTriggerEventType.after, repositoryId, repositoryName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Renaming a repository runs no trigger.
        /// </summary>
        public void RenameRepository(
            RepId repositoryId,
            string newName)
        {
            try
            {
                mRepHandler.RenameRepository(repositoryId, newName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lists repositories as the handler returns them.
        /// </summary>
        public RepositoryInfo[] GetRepositoryList()
        {
            try
            {
                return mRepHandler.GetRepositoryList();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by id through mRepHandler, unlike GetRepositoryName, which uses the registered
        /// external handler.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(
            RepId repositoryId)
        {
            try
            {
                return mRepHandler.GetRepositoryInfo(repositoryId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by name; forwarded unchanged.
        /// </summary>
        public RepositoryInfo GetRepositoryInfo(
            string name)
        {
            try
            {
                return mRepHandler.GetRepositoryInfo(name);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Commit routing: on a multi-instance server a transaction not registered here is offered
        /// to each other instance, and the first to claim it commits it; if none does, the local
        /// chain still receives the commit.
        /// </summary>
        void IRepositoryHandler.RepCommitTransaction(Guid trId)
        {
            // A single-instance server, or a transaction registered locally, skips the peer search
            // entirely.
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                // not in this instance...
                // let's ask the other ones first

                foreach(IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    // A true answer means the peer committed the transaction, so this instance
                    // must not commit it again.
                    if (handler.TryRepCommitTransaction(trId))
                        return;
                }
            }

            // it's rare that we will find a transaction id here
            // but let's do so in order to relay this method to the
            // next interceptors in line
            DoRepCommitTransaction(trId, mRepHandler);
        }

        /// <summary>
        /// Peer entry point: returns false with no side effects when the transaction is unknown
        /// here, and true after committing it locally.
        /// </summary>
        bool IForwardHandler.TryRepCommitTransaction(Guid trId)
        {
            // Unknown means not registered through MultiIntanceRunningOperation in this instance.
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            // DoRepCommitTransaction unregisters the id before committing it.
            DoRepCommitTransaction(trId, mRepHandler);
            return true;
        }

        /// <summary>
        /// Rollback routing, same shape as commit: peers first for unknown ids, then the local
        /// chain.
        /// </summary>
        void IRepositoryHandler.RepRollbackTransaction(Guid trId)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                // not in this instance...
                // let's ask the other ones first

                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    // The first peer that claims the transaction rolls it back, including its
                    // pending trigger data, and the search stops.
                    if (handler.TryRepRollbackTransaction(trId))
                        return;
                }
            }

            // it's rare that we will find a transaction id here
            // but let's do so in order to relay this method to the
            // next interceptors in line
            DoRepRollbackTransaction(trId, mRepHandler);
        }

        /// <summary>
        /// Peer entry point for rollback; false means not registered here, true means rolled back
        /// here.
        /// </summary>
        bool IForwardHandler.TryRepRollbackTransaction(Guid trId)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            DoRepRollbackTransaction(trId, mRepHandler);
            return true;
        }

        /// <summary>
        /// Connection check forwarded unchanged.
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                return mRepHandler.CheckConnection();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the handler's working mode.
        /// </summary>
        public SEIDWorkingMode GetWorkingMode()
        {
            try
            {
                return mRepHandler.GetWorkingMode();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Connection check for one repository name.
        /// </summary>
        public bool CheckConnection(
            string repName)
        {
            try
            {
                return mRepHandler.CheckConnection(repName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        #endregion

        #region IAttributeHandler Members

        /// <summary>
        /// Before-triggers receive the requested attribute info; after-triggers receive the info
        /// the handler returned for the created attribute.
        /// </summary>
        public AttributeInfo CreateAttribute(
            RepId repId,
            AttributeInfo attInfo)
        {
            try
            {
                TriggerManager.RunCreateAttributeTriggers(
                    EnumTriggerEventType.before, attInfo);

                AttributeInfo attrInfoResult =
                    mAttributeHandler.CreateAttribute(repId, attInfo);

                // Skipped if creation throws.
                TriggerManager.RunCreateAttributeTriggers(
                    EnumTriggerEventType.after, attrInfoResult);

                return attrInfoResult;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Loads the attribute first so the triggers receive it as it was before removal.
        /// </summary>
        public void DeleteAttribute(
            RepId repId,
            long attributeId)
        {
            try
            {
                // Read through this class's own GetAttributeInfo, so the security hook applies to
                // the read as well.
                AttributeInfo attInfo = GetAttributeInfo(repId, attributeId);

                TriggerManager.RunRemoveAttributeTriggers(
                    EnumTriggerEventType.before, attInfo);

                mAttributeHandler.DeleteAttribute(repId, attributeId);

                TriggerManager.RunRemoveAttributeTriggers(
                    EnumTriggerEventType.after, attInfo);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Attribute values for a set of objects, untyped list form.
        /// </summary>
        public IList GetAttributeRealizationForObjects(
            RepId repId,
            IList objIds)
        {
            try
            {
                return mAttributeHandler.GetAttributeRealizationForObjects(
                    repId, objIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Values of one named attribute for the given objects.
        /// </summary>
        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            RepId repId,
            string attribute,
            IList<long> objIds)
        {
            try
            {
                return mAttributeHandler.GetAttributeRealizationForObjects(
                    repId, attribute, objIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Objects that carry one of the given values for the named attribute.
        /// </summary>
        public IList<AttributeRealizationInfo> GetAttributeRealizationForValues(
            RepId repId,
            string attribute,
            IList<string> values)
        {
            try
            {
                return mAttributeHandler.GetAttributeRealizationForValues(
                    repId, attribute, values);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Renaming an attribute runs no trigger.
        /// </summary>
        public void RenameAttribute(
            RepId repId,
            long attributeId,
            string newName)
        {
            try
            {
                mAttributeHandler.RenameAttribute(
                    repId, attributeId, newName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Order is before-triggers, handler write, web socket branch-attribute notice,
        /// after-triggers; objectIds and attributeValues are matched by index throughout.
        /// </summary>
        public void AddAttributesToObjects(
            RepId repId,
            long attributeId,
            LongArray objectIds,
            string[] attributeValues)
        {
            try
            {
                // Triggers receive the raw ids and values before anything is written, so a
                // throwing trigger leaves attributes untouched.
                TriggerManager.RunChangeAttributeValueTriggers(
                    EnumTriggerEventType.before,
                    repId, attributeId, objectIds, attributeValues);

                mAttributeHandler.AddAttributesToObjects(
                    repId, attributeId, objectIds, attributeValues);

                // The notice is sent only after a successful write and before after-triggers run.
                WebSocketNotifier.NotifyBranchAttributeChanged(
                    repId, attributeId, objectIds, attributeValues);

                // Same arguments as the before phase; the handler's outcome is not passed to the
                // triggers.
                TriggerManager.RunChangeAttributeValueTriggers(
                    EnumTriggerEventType.after,
                    repId, attributeId, objectIds, attributeValues);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Removing one attribute value runs no trigger and sends no notice, unlike
        /// AddAttributesToObjects.
        /// </summary>
        public void DeleteAttributeFromObject(
            RepId repId,
            long objectId,
            long attributeId)
        {
            try
            {
                mAttributeHandler.DeleteAttributeFromObject(
                    repId, objectId, attributeId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Single attribute lookup, also used internally by DeleteAttribute.
        /// </summary>
        public AttributeInfo GetAttributeInfo(
            RepId repId,
            long attributeId)
        {
            try
            {
                return mAttributeHandler.GetAttributeInfo(repId, attributeId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by attribute name.
        /// </summary>
        public AttributeInfo GetAttributeInfoByName(
            RepId repId,
            string name)
        {
            try
            {
                return mAttributeHandler.GetAttributeInfoByName(repId, name);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// All values recorded for the named attribute.
        /// </summary>
        public IList GetValuesForAttribute(
            RepId repId,
            string attributeName)
        {
            try
            {
                return mAttributeHandler.GetValuesForAttribute(
                    repId, attributeName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        #endregion

        #region IBranchHandler Members

        /// <summary>
        /// Before-triggers get the requested branch info; after-triggers get the handler's created
        /// branch.
        /// </summary>
        public BranchInfo CreateBranch(
            BranchInfo info)
        {
            try
            {
                TriggerManager.RunCreateBranchTriggers(
                    EnumTriggerEventType.before, info);

                BranchInfo result = mBranchHandler.CreateBranch(info);

                TriggerManager.RunCreateBranchTriggers(
                    EnumTriggerEventType.after, result);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same trigger pair as the overload without a timestamp; utcTimeTicks goes only to the
        /// handler.
        /// </summary>
        public BranchInfo CreateBranch(
            BranchInfo info,
            ulong utcTimeTicks)
        {
            try
            {
                TriggerManager.RunCreateBranchTriggers(
                    EnumTriggerEventType.before, info);

                BranchInfo result = mBranchHandler.CreateBranch(
                    info, utcTimeTicks);

                TriggerManager.RunCreateBranchTriggers(
                    EnumTriggerEventType.after, result);

                return result;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Existence check; no trigger.
        /// </summary>
        public bool CheckBranchExists(
            BranchInfo info)
        {
            try
            {
                return mBranchHandler.CheckBranchExists(info);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Loads the branch before deleting so both trigger phases receive its data.
        /// </summary>
        public void DeleteBranch(
            RepId repId,
            long branchId)
        {
            try
            {
                // Read through this class's GetBranchInfo, so the security hook also covers the
                // lookup.
                BranchInfo branchInfo =
                    GetBranchInfo(repId, branchId);

                TriggerManager.RunRemoveBranchTriggers(
                    EnumTriggerEventType.before, branchInfo);

                mBranchHandler.DeleteBranch(repId, branchId);

                TriggerManager.RunRemoveBranchTriggers(
                    EnumTriggerEventType.after, branchInfo);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Renaming a branch runs no trigger.
        /// </summary>
        public void RenameBranch(
            RepId repId,
            long branchId,
            string newName)
        {
            try
            {
                mBranchHandler.RenameBranch(repId, branchId, newName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Branch lookup by GUID.
        /// </summary>
        public BranchInfo GetBranchInfo(
            RepId repId,
            Guid brGuid)
        {
            try
            {
                return mBranchHandler.GetBranchInfo(repId, brGuid);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Branch lookup by id, also used by DeleteBranch.
        /// </summary>
        public BranchInfo GetBranchInfo(
            RepId repId,
            long branchId)
        {
            try
            {
                return mBranchHandler.GetBranchInfo(repId, branchId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Batch lookup; ids forwarded as a list.
        /// </summary>
        public List<BranchInfo> GetBranchInfos(
            RepId repId,
            List<long> branchIds)
        {
            try
            {
                return mBranchHandler.GetBranchInfos(repId, branchIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by branch name.
        /// </summary>
        public BranchInfo GetBranchInfoByName(
            RepId repId,
            string name)
        {
            try
            {
                return mBranchHandler.GetBranchInfoByName(repId, name);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// All branches of the repository.
        /// </summary>
        public BranchInfo[] GetBranchList(
            RepId repId)
        {
            try
            {
                return mBranchHandler.GetBranchList(repId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Merge links recorded for the branch.
        /// </summary>
        public MergeLink[] GetBranchHistory(
            RepId repId,
            long branchId)
        {
            try
            {
                return mBranchHandler.GetBranchHistory(repId, branchId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Main branch of the repository as the handler reports it.
        /// </summary>
        public BranchInfo GetMainBranch(
            RepId repId)
        {
            try
            {
                return mBranchHandler.GetMainBranch(repId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Moves the branch head to the given changeset without triggers.
        /// </summary>
        public void UpdateBranchHead(
            RepId repId,
            long branchId,
            long changesetId)
        {
            try
            {
                mBranchHandler.UpdateBranchHead(repId, branchId, changesetId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Emptiness check answered by the handler.
        /// </summary>
        public bool IsBranchEmpty(
            RepId repId,
            long branchId)
        {
            try
            {
                return mBranchHandler.IsBranchEmpty(repId, branchId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        #endregion

        #region IMarkerHandler Members

        /// <summary>
        /// Before-triggers see the requested marker; after-triggers see the handler's created
        /// marker.
        /// </summary>
        public MarkerInfo CreateMarker(
            RepId repId,
            MarkerInfo mkInfo)
        {
            try
            {
                TriggerManager.RunCreateMarkerTriggers(
                    EnumTriggerEventType.before, mkInfo);

                MarkerInfo markerInfoResult =
                    mMarkerHandler.CreateMarker(repId, mkInfo);

                TriggerManager.RunCreateMarkerTriggers(
                    EnumTriggerEventType.after, markerInfoResult);

                return markerInfoResult;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same trigger pair as the overload without a timestamp; the ticks go only to the handler.
        /// </summary>
        public MarkerInfo CreateMarker(
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks)
        {
            try
            {
                TriggerManager.RunCreateMarkerTriggers(
                    EnumTriggerEventType.before, mkInfo);

                MarkerInfo markerInfoResult = mMarkerHandler.CreateMarker(
                    repId, mkInfo, utcTimeTicks);

                TriggerManager.RunCreateMarkerTriggers(
                    EnumTriggerEventType.after, markerInfoResult);

                return markerInfoResult;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Existence check; the boolean is returned as the handler gave it.
        /// </summary>
        public bool CheckMarkerExists(
            RepId repId,
            MarkerInfo mkInfo)
        {
            try
            {
                bool labelResult =
                    mMarkerHandler.CheckMarkerExists(repId, mkInfo);

                return labelResult;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Loads the marker first so both removal trigger phases receive its data.
        /// </summary>
        public void DeleteMarker(
            RepId repId,
            long markerId)
        {
            try
            {
                MarkerInfo markerInfo =
                    GetMarkerInfo(repId, markerId);

                // Marker deletion runs the label removal triggers.
                TriggerManager.RunRemoveLabelTriggers(
                    EnumTriggerEventType.before, markerInfo);

                mMarkerHandler.DeleteMarker(repId, markerId);

                TriggerManager.RunRemoveLabelTriggers(
                    EnumTriggerEventType.after, markerInfo);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Renaming a marker runs no trigger.
        /// </summary>
        public void RenameMarker(
            RepId repId,
            long markerId,
            string newName)
        {
            try
            {
                mMarkerHandler.RenameMarker(repId, markerId, newName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Applies a marker to a changeset with no trigger.
        /// </summary>
        public void MarkChangeset(
            RepId repId,
            long markerId,
            long csetId)
        {
            try
            {
                mMarkerHandler.MarkChangeset(repId, markerId, csetId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Single marker lookup, also used by DeleteMarker.
        /// </summary>
        public MarkerInfo GetMarkerInfo(
            RepId repId,
            long markerId)
        {
            try
            {
                return mMarkerHandler.GetMarkerInfo(repId, markerId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Lookup by marker name.
        /// </summary>
        public MarkerInfo GetMarkerInfoByName(
            RepId repId,
            string name)
        {
            try
            {
                return mMarkerHandler.GetMarkerInfoByName(repId, name);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// All markers of the repository.
        /// </summary>
        public MarkerInfo[] GetMarkerList(
            RepId repId)
        {
            try
            {
                return mMarkerHandler.GetMarkerList(repId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        #endregion

        #region ILinkHandler Members
        /// <summary>
        /// Link operations run no trigger; each adds only the security hook around the link
        /// handler.
        /// </summary>
        public LinkInfo CreateLink(
            RepId repId,
            LinkInfo info)
        {
            try
            {
                return mLinkHandler.CreateLink(repId, info);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Deletes a link type by id.
        /// </summary>
        public void DeleteLink(
            RepId repId,
            long linkId)
        {
            try
            {
                mLinkHandler.DeleteLink(repId, linkId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Renames a link type.
        /// </summary>
        public void RenameLink(
            RepId repId,
            long linkId,
            string newName)
        {
            try
            {
                mLinkHandler.RenameLink(repId, linkId, newName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Checks for one link of the named type between two objects.
        /// </summary>
        public bool LinkExists(
            RepId repId,
            string linkName,
            long srcObjId,
            long dstObjId)
        {
            try
            {
                return mLinkHandler.LinkExists(repId, linkName, srcObjId, dstObjId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Range check over linked objects; the three object ids are forwarded unchanged.
        /// </summary>
        public bool ExistsIntervalTo(
            RepId repId,
            string lnkName,
            long initObj,
            long finalObj,
            long dstObj)
        {
            try
            {
                return mLinkHandler.ExistsIntervalTo(repId, lnkName, initObj, finalObj, dstObj);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Creates a link and returns the handler's id for it.
        /// </summary>
        public long LinkObjects(
            RepId repId,
            string linkName,
            long srcObjId,
            long dstObjId)
        {
            try
            {
                return mLinkHandler.LinkObjects(repId, linkName, srcObjId, dstObjId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Timestamped form of LinkObjects.
        /// </summary>
        public long LinkObjects(
            RepId repId,
            string linkName,
            long srcObjId,
            long dstObjId,
            ulong utcTimeTicks)
        {
            try
            {
                return mLinkHandler.LinkObjects(
                    repId, linkName, srcObjId, dstObjId, utcTimeTicks);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Removes the named link between two objects.
        /// </summary>
        public void UnlinkObjects(
            RepId repId,
            string linkName,
            long srcObjId,
            long dstObjId)
        {
            try
            {
                mLinkHandler.UnlinkObjects(repId, linkName, srcObjId, dstObjId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Link lookup by id.
        /// </summary>
        public LinkInfo GetLinkInfo(
            RepId repId,
            long linkId)
        {
            try
            {
                return mLinkHandler.GetLinkInfo(repId, linkId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Link lookup by name.
        /// </summary>
        public LinkInfo GetLinkInfoByName(
            RepId repId,
            string name)
        {
            try
            {
                return mLinkHandler.GetLinkInfoByName(repId, name);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// All link types of the repository.
        /// </summary>
        public LinkInfo[] GetLinkList(
            RepId repId)
        {
            try
            {
                return mLinkHandler.GetLinkList(repId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        #endregion

        #region ISecurityHandler Members

        /// <summary>
        /// Grants and denials, including the override sets, are forwarded unchanged; permission
        /// changes run no trigger.
        /// </summary>
        public void SetPermissions(
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            try
            {
                mSecurityHandler.SetPermissions(
                    obj, seid, granted, denied, overrideGranted, overrideDenied);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Drops the permissions the given SEID has on the object.
        /// </summary>
        public void RemovePermissions(
            ObjectInfo obj,
            SEID seid)
        {
            try
            {
                mSecurityHandler.RemovePermissions(obj, seid);
            }

            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// The out values are assigned by the handler call; if it throws, the exception leaves the
        /// method and the caller gets no values.
        /// </summary>
        public void CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            try
            {
                mSecurityHandler.CalculateAcl(
                    obj, out aclInfo, out calculatedPermissions, out bIsOwner);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// bCopy is forwarded to the handler, which decides what happens to inherited entries.
        /// </summary>
        public void RemoveInheritance(
            ObjectInfo obj,
            bool bCopy)
        {
            try
            {
                mSecurityHandler.RemoveInheritance(obj, bCopy);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Adds inheritance from a parent owner; bClearPermissions is forwarded unchanged.
        /// </summary>
        public void AddInheritance(
            ObjectInfo obj,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions)
        {
            try
            {
                mSecurityHandler.AddInheritance(
                    obj, parentAclOwnerObj, bClearPermissions);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Replaces the inheritance source on obj from src to dst.
        /// </summary>
        public void ReplaceInheritance(
            ObjectInfo obj,
            ObjectInfo src,
            ObjectInfo dst)
        {
            try
            {
                mSecurityHandler.ReplaceInheritance(obj, src, dst);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Sets the owner and returns the handler's long result.
        /// </summary>
        public long SetOwner(
            ObjectInfo obj,
            SEID owner)
        {
            try
            {
                return mSecurityHandler.SetOwner(obj, owner);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Owner lookup.
        /// </summary>
        public SEID GetOwner(
            ObjectInfo obj)
        {
            try
            {
                return mSecurityHandler.GetOwner(obj);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Permission check on an ObjectInfo.
        /// </summary>
        public bool CheckPermission(
            ObjectInfo obj,
            SEID seid,
            Permissions permissions)
        {
            try
            {
                return mSecurityHandler.CheckPermission(
                    obj, seid, permissions);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same check on an untyped object, forwarded to the matching handler overload.
        /// </summary>
        public bool CheckPermission(
            object sot,
            SEID seid,
            Permissions permissions)
        {
            try
            {
                return mSecurityHandler.CheckPermission(sot, seid, permissions);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Users and groups matching the pattern.
        /// </summary>
        public SecurityMember[] GetSecurityMembers(
            string pattern)
        {
            try
            {
                return mSecurityHandler.GetSecurityMembers(pattern);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Users matching the pattern.
        /// </summary>
        public SecurityMember[] GetUsers(
            string pattern)
        {
            try
            {
                return mSecurityHandler.GetUsers(pattern);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Groups matching the pattern.
        /// </summary>
        public SecurityMember[] GetGroups(
            string pattern)
        {
            try
            {
                return mSecurityHandler.GetGroups(pattern);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Member lookup by name.
        /// </summary>
        public SecurityMember GetSecurityMemberFromName(
            string name)
        {
            try
            {
                return mSecurityHandler.GetSecurityMemberFromName(name);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Throws in either cloud mode; elsewhere forwards to the handler.
        /// </summary>
        public SEID[] GetActiveUsers()
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The active user list is not available in Plastic Cloud");
            }

            try
            {
                return mSecurityHandler.GetActiveUsers();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Unlike GetActiveUsers, the cloud modes get an empty array instead of an exception.
        /// </summary>
        public SEID[] GetInactiveUsers()
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                // The handler is not consulted in cloud modes.
                return new SEID[0];
            }

            try
            {
                return mSecurityHandler.GetInactiveUsers();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Refused in both cloud modes before the handler is reached.
        /// </summary>
        public void ActivateUser(
            SEID seid)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "Users cannot be activated in Plastic Cloud");
            }

            try
            {
                mSecurityHandler.ActivateUser(seid);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Administrator check for one SEID.
        /// </summary>
        public bool IsAdministrator(
            SEID seid)
        {
            try
            {
                return mSecurityHandler.IsAdministrator(seid);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Refused in both cloud modes, mirroring ActivateUser.
        /// </summary>
        public void DeactivateUser(
            SEID seid)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "Users cannot be deactivated in Plastic Cloud");
            }

            try
            {
                mSecurityHandler.DeactivateUser(seid);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Both passwords pass straight to the handler; this layer neither logs nor inspects them.
        /// </summary>
        public void ChangeUserPassword(
            string oldPassword,
            string newPassword)
        {
            try
            {
                mSecurityHandler.ChangeUserPassword(
                    oldPassword, newPassword);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Resolves credentials to a SEID through the security handler.
        /// </summary>
        public SEID GetSEID(
            string user,
            string password)
        {
            try
            {
                return mSecurityHandler.GetSEID(
                    user, password);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Name lookup for a user or, when bIsGroup is true, a group.
        /// </summary>
        public SEID GetSEIDFromName(
            string name,
            bool bIsGroup)
        {
            try
            {
                return mSecurityHandler.GetSEIDFromName(name, bIsGroup);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Reverse lookup from SEID to name.
        /// </summary>
        public string GetNameFromSEID(
            SEID seid)
        {
            try
            {
                return mSecurityHandler.GetNameFromSEID(seid);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the handler's maximum user count.
        /// </summary>
        public int GetMaxUserNumber()
        {
            try
            {
                return mSecurityHandler.GetMaxUserNumber();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Creates a secured path for the given branches; path and tag are not validated here.
        /// </summary>
        public SecuredPathInfo CreateSecuredPath(
            RepId repId,
            string path,
            string tag,
            LongArray brIds)
        {
            try
            {
                return mSecurityHandler.CreateSecuredPath(
                    repId, path, tag, brIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Updates the branches a secured path applies to.
        /// </summary>
        public SecuredPathInfo UpdateSecuredPath(
            RepId repId,
            long secPathId,
            LongArray brIds)
        {
            try
            {
                return mSecurityHandler.UpdateSecuredPath(
                    repId, secPathId, brIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Secured paths matching path, tag and branches.
        /// </summary>
        public IList<SecuredPathInfo> GetSecuredPaths(
            RepId repId,
            string path,
            string tag,
            LongArray brIds)
        {
            try
            {
                return mSecurityHandler.GetSecuredPaths(
                    repId, path, tag, brIds);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Single secured path by id.
        /// </summary>
        public SecuredPathInfo GetSecuredPath(
            RepId repId,
            long secPathId)
        {
            try
            {
                return mSecurityHandler.GetSecuredPath(
                    repId, secPathId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Every secured path in the repository.
        /// </summary>
        public IList<SecuredPathInfo> GetAllSecuredPaths(
            RepId repId)
        {
            try
            {
                return mSecurityHandler.GetAllSecuredPaths(repId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Deletes a secured path; no trigger.
        /// </summary>
        public void DeleteSecuredPath(
            RepId repId,
            long secPathId)
        {
            try
            {
                mSecurityHandler.DeleteSecuredPath(repId, secPathId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }
        #endregion

        #region IReplicationHandler Members

        /// <summary>
        /// Starts a package read and returns the transaction id that identifies it; a retried call
        /// whose FetchPackageOperation is already queued returns the current id without rerunning
        /// triggers or starting a second operation.
        /// </summary>
        public Guid StartGetPackage(
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParams)
        {
            try
            {
                // Taken from the call context so a retry can be matched against the daemon's
                // queue.
                Guid trId = CmCallContext.Current.GetCurrentTransaction();

                // True only for a retried call whose operation the daemon already holds for this
                // id.
                if (IsRetryCallAndOperationAlreadyLaunched(
                        trId, typeof(FetchPackageOperation), "FetchPackageOperation"))
                {
                    // The retry path still registers the id, so later status, package and finish
                    // calls route to this instance.
                    if (ServerConf.Get().IsMultiInstanceServer())
                        MultiIntanceRunningOperation.RegisterMainOrSubOperation(trId);

                    return trId;
                }

                // The branch info for the read triggers comes from the BranchHandler registered in
                // ServiceGarage, not from mBranchHandler.
                IBranchHandler branchHandler = (IBranchHandler)
                    ServiceGarage.Get().FindExternalService("BranchHandler");

                // Triggers run before the handler starts the read, so a throwing trigger prevents
                // the operation.
                TriggerManager.RunReplicationReadBeforeTriggers(
                    branchHandler.GetBranchInfo(repInfo.Id, branch),
                    repInfo);

                // The handler's returned id replaces the context id, and that returned id is the
                // one registered and handed back.
                trId = mReplicationHandler.StartGetPackage(
                    repInfo, branch, replicationParams);

                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterMainOrSubOperation(trId);

                return trId;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Status routing: unknown ids on a multi-instance server are offered to peers first; the
        /// first non-null status is returned.
        /// </summary>
        ReplicationStatus IReplicationHandler.GetStatus(
            Guid tr,
            ReplicationStatus.RequestSource source)
        {
            // A registered id, or a single-instance server, goes straight to the local handler.
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    // A peer returns null when it does not own the operation.
                    ReplicationStatus result = handler.TryGetStatus(tr, source);
                    if (result != null)
                        return result;
                }
            }

            // Reached when no peer recognised the id; the local handler answers or throws.
            return DoGetStatus(tr, source, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point: null signals not known here so the caller tries the next instance.
        /// </summary>
        ReplicationStatus IForwardHandler.TryGetStatus(
            Guid tr,
            ReplicationStatus.RequestSource source)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return null;

            // present. everything's OK

            return DoGetStatus(tr, source, mReplicationHandler);
        }

        /// <summary>
        /// Cancel routing: the first peer that claims the id cancels it; otherwise the local
        /// handler is called.
        /// </summary>
        void IReplicationHandler.Cancel(Guid tr)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    if (handler.TryCancel(tr))
                        return;
                }
            }
            // DoCancel unregisters the operation before cancelling.
            DoCancel(tr, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point for cancel; false when the id is unknown here.
        /// </summary>
        bool IForwardHandler.TryCancel(Guid tr)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return false;

            DoCancel(tr, mReplicationHandler);
            return true;
        }

        /// <summary>
        /// Returns one piece of the package; an unregistered id on a multi-instance server is
        /// rerouted through GetBigPackage, which takes a long offset and searches the peers.
        /// </summary>
        public byte[] GetPackage(
            Guid tr,
            int offset,
            int size)
        {
            // The reroute uses this object's explicit GetBigPackage, so its peer search and local
            // fallback apply.
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first

                return ((IReplicationHandler)this).GetBigPackage(
                    tr, offset, size);
            }

            try
            {
                byte[] package = mReplicationHandler.GetPackage(tr, offset, size);

                // A null piece is returned as is and never triggers anything.
                if (package == null)
                    return null;

                // Read-after triggers fire only when the daemon reports that the piece just served
                // was the last one; earlier pieces are returned directly.
                if (!ReplicatorDaemon.Get().PackageIsLastSegment)
                    return package;

                // Operation info for tr is fetched only at the last piece.
                ReplicatorDaemon.OpInfoForTrigger opInfo =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(tr);

                // A null opInfo makes this a no-op, so a missing record does not fail the
                // download.
                ProcessAfterReplicationRead(opInfo);

                return package;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Large-offset package read with peer routing; the existing note explains why the local
        /// fallback is still attempted.
        /// </summary>
        byte[] IReplicationHandler.GetBigPackage(
            Guid tr,
            long offset,
            int size)
        {
            // Note that get/send big package is not implemented on local/write
            // repository handlers because it will never work. after checking that
            // trId belongs to this server, we must relay the message to the next
            // interceptor in the chain

            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    // The first peer returning non-null bytes answers the call.
                    byte[] result = handler.TryGetBigPackage(tr, offset, size);
                    if (result != null)
                        return result;
                }
            }
            // Same last-piece trigger handling as GetPackage, shared through DoGetBigPackage.
            return DoGetBigPackage(tr, offset, size, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point: null when the id is unknown here, so the asker tries the next
        /// instance.
        /// </summary>
        byte[] IForwardHandler.TryGetBigPackage(
            Guid tr,
            long offset,
            int size)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return null;

            return DoGetBigPackage(tr, offset, size, mReplicationHandler);
        }

        /// <summary>
        /// Stores one piece of an incoming package; an unregistered id on a multi-instance server
        /// is rerouted through SendBigPackage and its peer search.
        /// </summary>
        public void SendPackage(
            Guid tr,
            int offset,
            byte[] data)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first
                ((IReplicationHandler)this).SendBigPackage(
                    tr, offset, data);
                // Returns so the local handler does not also receive the same data.
                return;
            }

            try
            {
                mReplicationHandler.SendPackage(tr, offset, data);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Large-offset send with peer routing; stops at the first peer that accepts the data.
        /// </summary>
        void IReplicationHandler.SendBigPackage(
            Guid tr,
            long offset,
            byte[] data)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    // True means the peer stored the data, so nothing more happens here.
                    if (handler.TrySendBigPackage(tr, offset, data))
                        return;
                }
            }

            // will never work because sendBigPackage() is implemented
            // for replica & write only. but we still do it in order to
            // relay the message and return to the client a reasonable
            // exception
            DoSendBigPackage(tr, offset, data, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point: false when unknown here, true after storing the data locally.
        /// </summary>
        bool IForwardHandler.TrySendBigPackage(
            Guid tr,
            long offset,
            byte[] data)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return false;

            DoSendBigPackage(tr, offset, data, mReplicationHandler);
            return true;
        }

        /// <summary>
        /// Opens an import transaction and registers its id for routing; unlike StartGetPackage
        /// there is no retry check and no trigger.
        /// </summary>
        public Guid StartImportPackage(
            RepId repId)
        {
            try
            {
                Guid trId = mReplicationHandler.StartImportPackage(repId);

                // Registration as main or sub operation, the same kind used for package reads.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterMainOrSubOperation(trId);

                return trId;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Package import with routing keyed on the call context's transaction; if no peer claims
        /// it, the import runs locally with that id.
        /// </summary>
        void IReplicationHandler.ImportPackage(
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan)
        {
            // The id is read once and used both for routing and for the local import.
            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(trId))
            {
                // not in this instance...
                // let's ask the other ones first
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    if (handler.TryImportPackage(
                            repId, translationMode, translationTable, timespan))
                        return;
                }
            }

            // Covers the retry check and the write-before triggers too, so those run only on the
            // instance that actually imports.
            DoImportPacakge(repId, translationMode, translationTable,
                timespan, trId, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point: false when this instance does not own the current transaction.
        /// </summary>
        bool IForwardHandler.TryImportPackage(
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan)
        {
            // Read from this call's context, not passed by the asking instance.
            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            if (!MultiIntanceRunningOperation.IsKnownOperation(trId))
                return false;

            DoImportPacakge(repId, translationMode, translationTable,
                timespan, trId, mReplicationHandler);
            return true;
        }

        /// <summary>
        /// GUID for one object id, from the replication handler.
        /// </summary>
        public Guid GetObjectGuid(
            RepId repId,
            long objId)
        {
            try
            {
                return mReplicationHandler.GetObjectGuid(repId, objId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Object id for one GUID.
        /// </summary>
        public long GetObjectId(
            RepId repId,
            Guid objGuid)
        {
            try
            {
                return mReplicationHandler.GetObjectId(
                    repId, objGuid);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Unwraps the serialized list and reuses GetObjectIdsFromGuids, which supplies the
        /// security hook.
        /// </summary>
        public List<long> GetObjectIdsFromSerializedGuids(
            RepId repId,
            SerializedGuids guids)
        {
            return GetObjectIdsFromGuids(repId, guids.Data);
        }

        /// <summary>
        /// Batch GUID-to-id mapping; the list is forwarded unchanged.
        /// </summary>
        public List<long> GetObjectIdsFromGuids(
            RepId repId,
            List<Guid> guids)
        {
            try
            {
                return mReplicationHandler.GetObjectIdsFromGuids(
                    repId, guids);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Changesets on the branch identified by GUID, in replication form.
        /// </summary>
        public ReplicatedBranchChangesets GetChangesetsOnBranch(
            RepId repId,
            Guid brId)
        {
            try
            {
                return mReplicationHandler.GetChangesetsOnBranch(repId, brId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Resolves one changeset GUID in replication form.
        /// </summary>
        public ReplicatedChangesetInfo ResolveChangeset(
            RepId repId,
            Guid csId)
        {
            try
            {
                return mReplicationHandler.ResolveChangeset(repId, csId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Maps bFetchAcLs to FetchOptions.FetchAcls or FetchOptions.None and calls the options
        /// overload, so both share the cloud check, retry detection and triggers.
        /// </summary>
        public Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            SerializedCredentials srcAuth,
            bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            return StartFetch(
                srcRepInfo, srcBranchInfo, dstRepId, srcAuth,
                bFetchAcLs ? FetchOptions.FetchAcls : FetchOptions.None,
                translationMode, translationTable);
        }

        /// <summary>
        /// Pull from a remote repository into dstRepId; returns the id of the started fetch.
        /// </summary>
        public Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            SerializedCredentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // Refused only in Cloud1, before any trigger or handler work.
            if (ServerConf.Get().IsCloud1())
            {
                throw new NotSupportedException(
                    "Pulling from a remote server is not allowed in Plastic Cloud. " +
                    "Please perform a push operation from your server to the Cloud " +
                    "instead."
                );
            }

            try
            {
                Guid trId = CmCallContext.Current.GetCurrentTransaction();

                // A retried call whose RemoteFetchOperation is already queued returns the current
                // id without rerunning triggers.
                if (IsRetryCallAndOperationAlreadyLaunched(
                        trId, typeof(RemoteFetchOperation), "RemoteFetchOperation"))
                {
                    // Fetch uses RegisterOperation, while package reads and imports use
                    // RegisterMainOrSubOperation.
                    if (ServerConf.Get().IsMultiInstanceServer())
                        MultiIntanceRunningOperation.RegisterOperation(trId);

                    return trId;
                }

                // Describes the remote repository as an unregistered source site so the write
                // triggers can report where the data comes from.
                ReplicationOperationInfo repSourceInfo =
                    BuildRepSourceInfo(srcRepInfo);

                // The destination repository info comes from the RepositoryHandler registered in
                // ServiceGarage.
                IRepositoryHandler repHandler = (IRepositoryHandler)
                    ServiceGarage.Get().FindExternalService("RepositoryHandler");

                // Write-before triggers run here for fetch, whereas for package imports they run
                // from ProcessBeforeReplicationWrite once the package file exists.
                TriggerManager.RunReplicationWriteBeforeTriggers(
                    srcBranchInfo, repHandler.GetRepositoryInfo(dstRepId), repSourceInfo);

                // The handler's returned id replaces the context id and is what gets registered
                // and returned.
                trId = mReplicationHandler.StartFetch(
                    srcRepInfo,
                    srcBranchInfo,
                    dstRepId,
                    srcAuth,
                    options,
                    translationMode,
                    translationTable);

                // Registered only after a successful start; a throwing trigger or handler leaves
                // nothing registered here.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterOperation(trId);

                return trId;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Push to a remote repository; it runs the replication read-before triggers with the
        /// source branch and the destination repository info, and returns the started operation's
        /// id.
        /// </summary>
        public Guid StartPush(
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            SerializedCredentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            if (ServerConf.Get().IsCloud1())
            {
                throw new NotSupportedException(
                    "Pushing to a remote server is not allowed in Plastic Cloud. " +
                    "Please perform a pull operation from the cloud to your target " +
                    "server instead.");
            }

            try
            {
                Guid trId = CmCallContext.Current.GetCurrentTransaction();

                // Retry detection keyed on RemotePushOperation, same pattern as fetch.
                if (IsRetryCallAndOperationAlreadyLaunched(
                        trId, typeof(RemotePushOperation), "RemotePushOperation"))
                {
                    if (ServerConf.Get().IsMultiInstanceServer())
                        MultiIntanceRunningOperation.RegisterOperation(trId);

                    return trId;
                }

                // Throwing here prevents the push from starting.
                TriggerManager.RunReplicationReadBeforeTriggers(
                    srcBranchInfo, dstRepInfo);

                // The returned id replaces the context id before registration.
                trId = mReplicationHandler.StartPush(
                    srcRepId,
                    srcBranchInfo,
                    dstRepInfo,
                    dstAuth,
                    bFetchAcLs,
                    bCheckConflicts,
                    translationMode,
                    translationTable);

                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.RegisterOperation(trId);

                return trId;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Changesets on the source branch not yet present at the destination, as computed by the
        /// handler.
        /// </summary>
        public PendingChangesets GetPendingChangesets(
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            SerializedCredentials dstAuth)
        {
            try
            {
                return mReplicationHandler.GetPendingChangesets(
                    srcRepId, srcBranch, dstRepInfo, dstAuth);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Finish routing: the first peer that owns the id finishes it; otherwise DoFinish runs
        /// locally.
        /// </summary>
        void IReplicationHandler.Finish(Guid tr)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    if (handler.TryFinish(tr))
                        return;
                }
            }

            // DoFinish decides which after-triggers, if any, run for this operation.
            DoFinish(tr, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point: false when unknown here, true after finishing locally.
        /// </summary>
        bool IForwardHandler.TryFinish(Guid tr)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return false;

            DoFinish(tr, mReplicationHandler);
            return true;
        }

        /// <summary>
        /// Writes replicated object data under transaction tr, routed like the other
        /// transaction-keyed calls.
        /// </summary>
        void IReplicationHandler.ReplicationSetObjectData(
            Guid tr,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists)
        {
            if (ServerConf.Get().IsMultiInstanceServer()
                && !MultiIntanceRunningOperation.IsKnownOperation(tr))
            {
                // not in this instance...
                // let's ask the other ones first
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    if (handler.TryReplicationSetObjectData(
                            tr, repId, data, bCheckDataExists))
                        return;
                }
            }
            // Local fallback when no peer owns the transaction.
            DoReplicationSetObjectData(
                tr, repId, data, bCheckDataExists, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point: false when unknown here.
        /// </summary>
        bool IForwardHandler.TryReplicationSetObjectData(
            Guid tr,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists)
        {
            if (!MultiIntanceRunningOperation.IsKnownOperation(tr))
                return false;

            DoReplicationSetObjectData(
                tr, repId, data, bCheckDataExists, mReplicationHandler);
            return true;
        }

        /// <summary>
        /// Unwraps the LongArray and reuses the untyped-list overload.
        /// </summary>
        public IList GetReplicationSourcesForObjectsLongArray(
            RepId repId,
            LongArray objIds)
        {
            return GetReplicationSourcesForObjects(repId, objIds.Data);
        }

        /// <summary>
        /// Replication sources for the given objects, from the replication handler.
        /// </summary>
        public IList GetReplicationSourcesForObjects(
            RepId repId,
            IList iobjids)
        {
            try
            {
                return mReplicationHandler.GetReplicationSourcesForObjects(
                    repId, iobjids);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// File revisions pushed within transaction tr.
        /// </summary>
        public IList GetPushedFileRevisions(
            Guid tr)
        {
            try
            {
                return mReplicationHandler.GetPushedFileRevisions(tr);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the handler's int unchanged; RestoreTransactionAlive takes an int timeout back.
        /// </summary>
        public int KeepTransactionAlive()
        {
            try
            {
                return mReplicationHandler.KeepTransactionAlive();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Forwards the timeout value to the replication handler.
        /// </summary>
        public void RestoreTransactionAlive(
            int originalTrTimeOut)
        {
            try
            {
                mReplicationHandler.RestoreTransactionAlive(originalTrTimeOut);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Branch heads matching the filter.
        /// </summary>
        public SerializedBranchesHeads GetBranchesHeads(
            RepId repId,
            BranchesFilter filter)
        {
            try
            {
                return mReplicationHandler.GetBranchesHeads(repId, filter);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the subset of the given changeset GUIDs the handler reports as existing.
        /// </summary>
        public SerializedGuids GetExistingCsets(
            RepId repId,
            SerializedGuids csGuids)
        {
            try
            {
                return mReplicationHandler.GetExistingCsets(repId, csGuids);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Branch candidates for the given branches, excluding one replication source.
        /// </summary>
        public SerializedBranchesCandidates GetBranchesCandidates(
            RepId repId,
            SerializedGuids branches,
            Guid excludedReplicationSource)
        {
            try
            {
                return mReplicationHandler.GetBranchesCandidates(
                    repId, branches, excludedReplicationSource);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Filters candidates through the handler.
        /// </summary>
        public SerializedBranchesCandidates FilterBranchesCandidates(
            RepId repId,
            SerializedBranchesCandidates branchesCandidates)
        {
            try
            {
                return mReplicationHandler.FilterBranchesCandidates(
                    repId, branchesCandidates);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// New object info for a sync request.
        /// </summary>
        public SerializedSyncNewObjectsInfoResponse GetNewObjectsInfo(
            RepId repId,
            SerializedSyncNewObjectsInfoRequest request)
        {
            try
            {
                return mReplicationHandler.GetNewObjectsInfo(repId, request);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Sync status between this and a remote repository; the remote credentials pass through
        /// untouched.
        /// </summary>
        public SerializedReplicationSyncStatus GetReplicationSyncStatus(
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter)
        {
            try
            {
                return mReplicationHandler.GetReplicationSyncStatus(
                    repInfo, remoteRepInfo, remoteAuth, filter);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Files pushed within the transaction.
        /// </summary>
        public PushedFileList GetPushedFiles(
            Guid trId)
        {
            try
            {
                return mReplicationHandler.GetPushedFiles(trId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Broadcast rather than routing: on a multi-instance server every other instance is told
        /// to contact the server, then this instance does too.
        /// </summary>
        void IReplicationHandler.ContactServer(
            string server)
        {
            // A null or empty server name skips the broadcast but is still passed to the local
            // handler.
            if (ServerConf.Get().IsMultiInstanceServer()
                && (!string.IsNullOrEmpty(server)))
            {
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    // Every peer is called; none can stop the loop by answering.
                    handler.ContactServer(server);
                }
            }

            // Local contact always runs after the broadcast.
            DoContactServer(server, mReplicationHandler);
        }

        /// <summary>
        /// Peer entry point acts only locally and does not broadcast again, so the broadcast never
        /// bounces between instances.
        /// </summary>
        void IForwardHandler.ContactServer(
            string server)
        {
            DoContactServer(server, mReplicationHandler);
        }
        #endregion

        #region IInfoHandler Members

        /// <summary>
        /// Instance id as returned by the info handler.
        /// </summary>
        public object GetServerInstanceId()
        {
            try
            {
                return mInfoHandler.GetServerInstanceId();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// UTC timestamp from the info handler.
        /// </summary>
        public long GetUtcTimestamp()
        {
            try
            {
                return mInfoHandler.GetUtcTimestamp();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// License data as the handler returns it.
        /// </summary>
        public LicenseData GetLicenseData()
        {
            try
            {
                return mInfoHandler.GetLicenseData();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Refused in both cloud modes before the handler is reached.
        /// </summary>
        public void UpdateLicense(byte[] licenseData)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The license cannot be updated in Plastic Cloud");
            }

            try
            {
                mInfoHandler.UpdateLicense(licenseData);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Benchmark payload of the requested size; the size is not checked here.
        /// </summary>
        public DataPacket NetworkBenchmarkDownload(
            int packetSizeInMBytes)
        {
            try
            {
                return mInfoHandler.NetworkBenchmarkDownload(packetSizeInMBytes);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Receives a benchmark upload.
        /// </summary>
        public void NetworkBenchmarkUpload(
            DataPacket dataPacket)
        {
            try
            {
                mInfoHandler.NetworkBenchmarkUpload(dataPacket);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Refused in both cloud modes.
        /// </summary>
        public void ConnectToPlasticTube()
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The Plastic Cloud cannot be connected to Plastic Tube.");
            }

            try
            {
                mInfoHandler.ConnectToPlasticTube();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Refused in both cloud modes, mirroring the connect call.
        /// </summary>
        public void DisconnectFromPlasticTube()
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The Plastic Cloud cannot be disconnected from Plastic Tube.");
            }

            try
            {
                mInfoHandler.DisconnectFromPlasticTube();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns false in the cloud modes without asking the handler.
        /// </summary>
        public bool IsConnectedToPlasticTube()
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                return false;
            }

            // Not wrapped by the security hook, so a security failure here runs no trigger.
            return mInfoHandler.IsConnectedToPlasticTube();
        }

        /// <summary>
        /// Cloud check first, then broadcast to every other instance, then apply locally, so the
        /// setting reaches each instance.
        /// </summary>
        void IInfoHandler.SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "A remote server encryption cannot be configured in " +
                    "Plastic Cloud.");
            }

            // Peers are called before the local handler; a peer that throws stops the broadcast
            // and skips the local change.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    handler.SetServerEncryption(server, encryption, password);
                }
            }

            // The password passes straight through to the handler.
            DoSetServerEncryption(server, encryption, password, mInfoHandler);
        }

        /// <summary>
        /// Peer entry point applies only locally, without broadcasting again.
        /// </summary>
        void IForwardHandler.SetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password)
        {
            DoSetServerEncryption(server, encryption, password, mInfoHandler);
        }

        /// <summary>
        /// Forwarded unchanged.
        /// </summary>
        public string GetTubeUser()
        {
            try
            {
                return mInfoHandler.GetTubeUser();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Forwarded unchanged.
        /// </summary>
        public PlasticTubeConfiguration GetTubeConfiguration()
        {
            try
            {
                return mInfoHandler.GetTubeConfiguration();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Refused in both cloud modes.
        /// </summary>
        public void SetTubeConfiguration(PlasticTubeConfiguration conf)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "The Plastic Tube cannot be configured in Plastic Cloud");
            }

            try
            {
                mInfoHandler.SetTubeConfiguration(conf);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Storage configuration for one repository.
        /// </summary>
        public CloudStorageConfiguration GetCloudStorageConfiguration(RepId repId)
        {
            try
            {
                return mInfoHandler.GetCloudStorageConfiguration(repId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Access configuration for the given access mode.
        /// </summary>
        public CloudStorageSasConfiguration GetCloudStorageSasConfiguration(
            RepId repId, CloudStorageAccessModes accessMode)
        {
            try
            {
                return mInfoHandler.GetCloudStorageSasConfiguration(repId, accessMode);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// URL string from the info handler.
        /// </summary>
        public string GetCloudRoleUrl()
        {
            try
            {
                return mInfoHandler.GetCloudRoleUrl();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same cloud refusal and broadcast-then-local order as SetServerEncryption.
        /// </summary>
        void IInfoHandler.InstallServerCertificate(
            PlasticCertInfo cert, bool addToStore)
        {
            if (ServerConf.Get().IsCloud1()
                || ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "A remote server certificate cannot be configured in " +
                    "Plastic Cloud");
            }

            // Every peer installs the certificate before this instance does.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    handler.InstallServerCertificate(cert, addToStore);
                }
            }

            DoInstallServerCertificate(cert, addToStore, mInfoHandler);
        }

        /// <summary>
        /// Peer entry point installs locally only.
        /// </summary>
        void IForwardHandler.InstallServerCertificate(
            PlasticCertInfo cert, bool addToStore)
        {
            DoInstallServerCertificate(cert, addToStore, mInfoHandler);
        }

        /// <summary>
        /// Forwarded with no security hook, so a security failure runs no trigger.
        /// </summary>
        public void NotifyCloudTransferredSize(
            RepId repId, ulong dataSizeInBytes, ulong transferredSize, TransferType type)
        {
            mInfoHandler.NotifyCloudTransferredSize(
                repId, dataSizeInBytes, transferredSize, type);
        }

        /// <summary>
        /// Blocked only in Cloud2; Cloud1 and other servers forward the command.
        /// </summary>
        public string ExecuteAdminCommand(string command)
        {
            if (ServerConf.Get().IsCloud2())
            {
                throw new NotSupportedException(
                    "Admin commands not available in Plastic Cloud 2");
            }

            try
            {
                return mInfoHandler.ExecuteAdminCommand(command);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        #endregion

        #region ITriggerHandler Members

        /// <summary>
        /// Cloud1 refuses every trigger; Cloud2 accepts only triggers whose path
        /// TriggerProcess.IsWebTrigger recognises; other servers accept any.
        /// </summary>
        public TriggerInfo CreateTrigger(TriggerInfo trigger)
        {
            if (ServerConf.Get().IsCloud1())
            {
                throw new NotSupportedException(
                    "Triggers cannot be created in Plastic Cloud");
            }

            // Example: in Cloud2 a trigger path that IsWebTrigger rejects gets
            // NotSupportedException before the handler is reached.
            if (ServerConf.Get().IsCloud2()
                && !TriggerProcess.IsWebTrigger(trigger.Path))
            {
                throw new NotSupportedException(
                    "Plastic Cloud only supports webtriggers for security reasons");
            }

            try
            {
                return mTriggerHandler.CreateTrigger(trigger);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Deletion forwarded unchanged.
        /// </summary>
        public void DeleteTrigger(TriggerInfo trigger)
        {
            try
            {
                mTriggerHandler.DeleteTrigger(trigger);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Update forwarded unchanged.
        /// </summary>
        public void UpdateTrigger(TriggerInfo trigger)
        {
            try
            {
                mTriggerHandler.UpdateTrigger(trigger);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Trigger at a position within type and subtype.
        /// </summary>
        public TriggerInfo GetTrigger(
            EnumTriggerType types,
            EnumTriggerEventType subtype,
            int position)
        {
            try
            {
                return mTriggerHandler.GetTrigger(types, subtype, position);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Triggers of one type and subtype.
        /// </summary>
        public TriggerInfo[] GetTriggerList(
            EnumTriggerType types,
            EnumTriggerEventType subtype)
        {
            try
            {
                return mTriggerHandler.GetTriggerList(types, subtype);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Every configured trigger.
        /// </summary>
        public TriggerInfo[] GetFullTriggerList()
        {
            try
            {
                return mTriggerHandler.GetFullTriggerList();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Runs after-triggers queued by ProcessAfterCheckin; routing is keyed on
        /// PendingTriggerCache, since the cache holds the queued work.
        /// </summary>
        void ITriggerHandler.ExecuteAfterTrigger(Guid trId)
        {
            // A single-instance server, or a cache that already holds the id, runs locally at
            // once.
            if (ServerConf.Get().IsMultiInstanceServer()
                && !PendingTriggerCache.Get().Contains(trId))
            {
                // this instance doesn't know about the transaction. there's a
                // spare chance that it received process one so let's check out
                // other instances

                foreach (IForwardHandler handler in
                    ServiceGarage.Get().GetForwardServiceFromOtherIntances())
                {
                    // True means a peer ran the triggers, so nothing runs here.
                    if (handler.TryExecuteAfterTrigger(trId))
                        return;
                }
            }

            // no one else knows about this transaction so let's continue
            // as if nothing happened...

            DoExecuteAfterTrigger(trId, mTriggerHandler);
        }

        /// <summary>
        /// Peer entry point for after-triggers; runs them only when this instance's cache holds the
        /// transaction.
        /// </summary>
        bool IForwardHandler.TryExecuteAfterTrigger(Guid trId)
        {
            if (!PendingTriggerCache.Get().Contains(trId))
            {
                // another instance told us that it never heard about this transaction id
                // no big deal, but we signal the caller so that he can resend the
                // request with somebody else that might've noticed
                return false;
            }

            DoExecuteAfterTrigger(trId, mTriggerHandler);
            return true;
        }

        #endregion

        #region IReviewHandler members

        /// <summary>
        /// Order is before-triggers, creation, web socket notice, after-triggers; after-triggers
        /// and the notice see the created review.
        /// </summary>
        public ReviewInfo CreateReview(RepId repId, ReviewInfo rwInfo)
        {
            try
            {
                TriggerManager.RunCreateReviewTriggers(
                    EnumTriggerEventType.before, rwInfo);

                // Skipped if a before-trigger throws.
                ReviewInfo reviewInfo =
                    mReviewHandler.CreateReview(repId, rwInfo);

                // Notice sent only for branch reviews; other targets return quietly inside the
                // notifier.
                WebSocketNotifier.NotifyCodeReviewChanged(
                    repId, reviewInfo);

                TriggerManager.RunCreateReviewTriggers(
                    EnumTriggerEventType.after, reviewInfo);

                return reviewInfo;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Deletion runs no trigger, but it still sends a web socket notice built from the review
        /// read before deletion.
        /// </summary>
        public void DeleteReview(RepId repId, long reviewId)
        {
            try
            {
                // The private GetReviewInfo opens its own transaction when none is active.
                ReviewInfo reviewInfo = GetReviewInfo(repId, reviewId);

                // Runs whether or not the review was found.
                mReviewHandler.DeleteReview(repId, reviewId);

                // A missing review still gets deleted by the handler; only the notice is skipped,
                // with a warning.
                if (reviewInfo == null)
                {
                    mLog.WarnFormat(
                        "Unable to notify deletion of review id {0} event on repo {1}.",
                        reviewId,
                        repId.ToString());

                    return;
                }

                reviewInfo.StatusId = -1; // signal the event as deleted
                WebSocketNotifier.NotifyCodeReviewChanged(repId, reviewInfo);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Both trigger phases receive editedReview as sent, with no comment and an empty action
        /// text; only the web socket notice uses the handler's returned info.
        /// </summary>
        public ReviewInfo EditReview(RepId repId, ReviewInfo editedReview)
        {
            try
            {
                // A throwing trigger leaves the review unchanged.
                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.before, editedReview, null, string.Empty);

                ReviewInfo reviewInfo = mReviewHandler.EditReview(repId, editedReview);

                WebSocketNotifier.NotifyCodeReviewChanged(repId, reviewInfo);

                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.after, editedReview, null, string.Empty);

                return reviewInfo;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Comment creation runs the edit-review triggers with the action text "Created", passing
        /// the parent review and the caller's comment info rather than the handler's returned
        /// comment.
        /// </summary>
        public ReviewCommentInfo CreateComment(
            RepId repId,
            ReviewCommentInfo commentInfo)
        {
            try
            {
                // The parent review is loaded by the comment's ReviewId before anything changes.
                ReviewInfo reviewInfo = GetReviewInfo(repId, commentInfo.ReviewId);

                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.before, reviewInfo, commentInfo,
                    "Created");

                ReviewCommentInfo newCommentInfo =
                    mReviewHandler.CreateComment(repId, commentInfo);

                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.after, reviewInfo, commentInfo,
                    "Created");

                return newCommentInfo;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Loads the comment and its review before deletion so both trigger phases can describe
        /// what is removed.
        /// </summary>
        public void DeleteComment(RepId repId, long commentId)
        {
            try
            {
                ReviewInfo reviewInfo;
                ReviewCommentInfo commentInfo;
                // Both lookups share one transaction inside GetReviewInfoFromCommentId.
                GetReviewInfoFromCommentId(
                    repId, commentId, out reviewInfo, out commentInfo);

                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.before, reviewInfo, commentInfo,
                    "Deleted");

                mReviewHandler.DeleteComment(repId, commentId);

                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.after, reviewInfo, commentInfo,
                    "Deleted");
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Same pattern as CreateComment with the action text "Edited"; triggers see the edited
        /// comment as sent.
        /// </summary>
        public ReviewCommentInfo EditComment(
            RepId repId,
            ReviewCommentInfo editedComment)
        {
            try
            {
                ReviewInfo reviewInfo = GetReviewInfo(repId, editedComment.ReviewId);

                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.before, reviewInfo, editedComment,
                    "Edited");

                ReviewCommentInfo newCommentInfo = mReviewHandler.EditComment(
                    repId, editedComment);

                TriggerManager.RunEditReviewTriggers(
                    EnumTriggerEventType.after, reviewInfo, editedComment,
                    "Edited");

                return newCommentInfo;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Object lookup by id through the review handler.
        /// </summary>
        public ObjectInRepInfo GetObjectFromId(
            RepId repId,
            long objId)
        {
            try
            {
                return mReviewHandler.GetObjectFromId(repId, objId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Triggers receive only repository, review id and comment text; type, revision, location
        /// and changeset go to the handler alone.
        /// </summary>
        public long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId)
        {
            try
            {
                TriggerManager.RunCreateCodeReviewCommentTriggers(
                    EnumTriggerEventType.before, repId, reviewId, comment);

                long newCommentId = mReviewHandler.CreateCodeReviewComment(
                    repId,
                    reviewId,
                    comment,
                    type,
                    revisionId,
                    locationSpec,
                    changesetId);

                TriggerManager.RunCreateCodeReviewCommentTriggers(
                    EnumTriggerEventType.after, repId, reviewId, comment);

                return newCommentId;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Reply variant: triggers get the parent comment id and text, and the handler's new id is
        /// returned.
        /// </summary>
        public long CreateCodeReviewCommentReply(
            RepId repId,
            long parentCommentId,
            string comment,
            CodeReviewCommentType type)
        {
            try
            {
                TriggerManager.RunCreateCodeReviewCommentReplyTriggers(
                    EnumTriggerEventType.before, repId, parentCommentId, comment);

                long newCommentid = mReviewHandler.CreateCodeReviewCommentReply(
                    repId, parentCommentId, comment, type);

                TriggerManager.RunCreateCodeReviewCommentReplyTriggers(
                    EnumTriggerEventType.after, repId, parentCommentId, comment);

                return newCommentid;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Marks a comment as applied in a changeset; no trigger.
        /// </summary>
        public void SetCodeReviewCommentAppliedInChangeset(
            RepId repId,
            long codeReviewCommentId,
            long changesetId)
        {
            try
            {
                mReviewHandler.SetCodeReviewCommentAppliedInChangeset(
                    repId, codeReviewCommentId, changesetId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }
        #endregion

        #region ILockHandler members
        /// <summary>
        /// Locks items for the named workspace.
        /// </summary>
        public void Lock(LockItem[] locks, string wkName)
        {
            try
            {
                mLockHandler.Lock(locks, wkName);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Releases the given locks.
        /// </summary>
        public void UnLock(LockItem[] locks)
        {
            try
            {
                mLockHandler.UnLock(locks);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Current locks as the lock handler lists them.
        /// </summary>
        public IList<LockInfo> ListLocks()
        {
            try
            {
                return mLockHandler.ListLocks();
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// Builds a new interceptor that shares every handler reference with this one; no handler
        /// is duplicated, so the clone forwards into the same objects.
        /// </summary>
        object ICloneable.Clone()
        {
            TriggerInterceptor trigInterceptor =
                new TriggerInterceptor();

            // Plain reference copies; every handler field is copied in the same way below.
            trigInterceptor.mGarage = this.mGarage;
            trigInterceptor.mItemHandler = this.mItemHandler;
            trigInterceptor.mRepHandler = this.mRepHandler;
            trigInterceptor.mAttributeHandler = this.mAttributeHandler;
            trigInterceptor.mBranchHandler = this.mBranchHandler;
            trigInterceptor.mMarkerHandler = this.mMarkerHandler;
            trigInterceptor.mLinkHandler = this.mLinkHandler;
            trigInterceptor.mSecurityHandler = this.mSecurityHandler;
            trigInterceptor.mReplicationHandler = this.mReplicationHandler;
            trigInterceptor.mInfoHandler = this.mInfoHandler;
            trigInterceptor.mTriggerHandler = this.mTriggerHandler;
            trigInterceptor.mReviewHandler = this.mReviewHandler;
            trigInterceptor.mLockHandler = this.mLockHandler;
            trigInterceptor.mForwardHandler = this.mForwardHandler;

            return trigInterceptor;
        }

        #endregion

        /// <summary>
        /// Fills treeOps from the changed tree, then runs the checkin before-triggers with the
        /// checked-in items, the comment and the merge links.
        /// </summary>
        void ProcessBeforeCheckin(
            RepId repId,
            long brId,
            OperationsInTree treeOps,
            TreeChangedNode changes,
            string comment,
            PendingMergeLink[] pendingMergeLinks)
        {
            // Must run first: GetItemsCheckedIn here, and GetItemsAdded in ProcessAfterCheckin,
            // read what it collected.
            treeOps.ProcessChanges(changes);

            // An empty string is passed in the position between items and comment.
            TriggerManager.RunCheckInTriggers(
                repId, brId, EnumTriggerEventType.before,
                treeOps.GetItemsCheckedIn(), "", comment,
                pendingMergeLinks);
        }

        /// <summary>
        /// Queues add and checkin after-triggers under trId and returns whether any were queued;
        /// example: a checkin adding 3 files with one checkin after-trigger and no add
        /// after-trigger leaves bAdd false and bCheckin true, so only the checkin trigger is queued
        /// and true is returned.
        /// </summary>
        bool ProcessAfterCheckin(
            RepId repId,
            long brId,
            Guid trId,
            OperationsInTree treeOps,
            CheckInResult result,
            string comment)
        {
            // Added items come from the tree processed before the handler call.
            bool bAdd = treeOps.GetItemsAdded().Count > 0;

            // The add-trigger lookup runs only when something was added.
            if (bAdd)
                bAdd = Data.DataQueryFactory.Get().GetTriggers(
                    EnumTriggerType.add,
                    EnumTriggerEventType.after).Length > 0;

            // Checkin after-triggers are looked up regardless of item counts.
            bool bCheckin = Data.DataQueryFactory.Get().GetTriggers(
                EnumTriggerType.checkin,
                EnumTriggerEventType.after).Length > 0;

            // no afters, exit: save us the rest of resolving
            // the item tree, it's just a waste of time...
            if (!bAdd && !bCheckin)
                return false;

            // processResultRevisions may be time consuming if the changeset has a lot of objects,
            // in addition to copied/moved/renamed plugins. so run it only when strictly required...
            treeOps.ProcessResultRevisions(result.Tree.Data);

            // Queued only when both added items and add after-triggers exist.
            if (bAdd)
            {
                PendingTriggerCache.Get().RegisterPendingAddTrigger(
                    repId, brId, trId, treeOps.GetItemsAdded(), comment);
            }

            // Queued with the checked-in items and the changesets the handler created.
            if (bCheckin)
            {
                PendingTriggerCache.Get().RegisterPendingCheckInTrigger(
                    repId, brId, trId,
                    treeOps.GetItemsCheckedIn(),
                    result.CreatedChangesets,
                    comment);
            }

            // Reached only after at least one registration.
            return true;
        }

        /// <summary>
        /// Write-before triggers for a package import: finds the uploaded package for the current
        /// transaction and, when it exists and triggers are configured, reads the replicated branch
        /// and source from it.
        /// </summary>
        static void ProcessBeforeReplicationWrite(RepId repId)
        {
            // The package file is keyed by this transaction.
            Guid trId = CmCallContext.Current.GetCurrentTransaction();

            // The true argument is passed through to GetPackageFile.
            string packageFile = ServerPackageIO.GetPackageFile(trId, true);

            // A missing package returns silently without triggers.
            if (!System.IO.File.Exists(packageFile))
            {
                // The error is logged only on a first call, not on a retry.
                if (!CallLog.IsMethodRetry())
                {
                    mLog.ErrorFormat(
                        "Replication package for repository {0} and transation {1} cannot be found",
                        repId, trId);
                }

                return;
            }

            // Configured write-before triggers from the data layer.
            TriggerInfo[] triggers = DataQueryFactory.Get().GetTriggers(
                EnumTriggerType.replicationwrite, EnumTriggerEventType.before);

            // No triggers means the package is never opened.
            if ((triggers == null) || (triggers.Length <= 0))
                return;

            // Opened only when triggers exist.
            PackageReader reader = new PackageReader(packageFile);
            try
            {
                // Repository info for the triggers comes from the registered RepositoryHandler.
                IRepositoryHandler repHandler = (IRepositoryHandler)
                    ServiceGarage.Get().FindExternalService("RepositoryHandler");

                TriggerManager.RunReplicationWriteBeforeTriggers(
                    ReplicatedBranchFromPackageCalculator.GetReplicatedBranch(reader),
                    repHandler.GetRepositoryInfo(repId),
                    reader.GetSource());
            }
            finally
            {
                // Closed in finally, so the file is released even when a trigger throws.
                reader.Close();
            }
        }

        /// <summary>
        /// Builds the replication source description that fetch write-triggers receive for the
        /// remote repository.
        /// </summary>
        ReplicationOperationInfo BuildRepSourceInfo(RepositoryInfo srcRepInfo)
        {
            // The source site takes GUID, name and server from the remote RepositoryInfo.
            ReplicationSourceInfo repSiteInfo = new ReplicationSourceInfo();
            repSiteInfo.Id = -1; // new site, not registered in this server yet...
            repSiteInfo.GUID = srcRepInfo.GUID;
            repSiteInfo.RepositoryName = srcRepInfo.Name;
            repSiteInfo.Server = srcRepInfo.Server;

            // Wraps the site with the remote repository's id.
            ReplicationOperationInfo repOpInfo = new ReplicationOperationInfo();
            repOpInfo.RepId = srcRepInfo.Id;
            repOpInfo.Source = repSiteInfo;

            return repOpInfo;
        }

        /// <summary>
        /// Runs read-after triggers with the branch and repository recorded for the operation.
        /// </summary>
        static void ProcessAfterReplicationRead(ReplicatorDaemon.OpInfoForTrigger opInfo)
        {
            // Callers pass whatever the daemon returned, so null is ignored here.
            if (opInfo == null)
                return;

            TriggerManager.RunReplicationReadAfterTriggers(
                opInfo.BasicInfo.brInfo, opInfo.BasicInfo.repInfo);
        }

        /// <summary>
        /// Runs write-after triggers with branch, repository and the replication log entry id from
        /// the basic info.
        /// </summary>
        static void ProcessAfterReplicationWrite(
            Type opType,
            ReplicationOperationBasicInfo replInfo)
        {
            TriggerManager.RunReplicationWriteAfterTriggers(
                replInfo.brInfo, replInfo.repInfo, replInfo.replicationLogEntryId);
        }

        /// <summary>
        /// Name for a repository id through the registered RepositoryHandler, or an empty string
        /// when the id is unknown.
        /// </summary>
        static string GetRepositoryName(RepId repId)
        {
            IRepositoryHandler repHandler = (IRepositoryHandler)
                ServiceGarage.Get().FindExternalService("RepositoryHandler");

            RepositoryInfo repo = repHandler.GetRepositoryInfo(repId);

            // An unknown id yields an empty name instead of an exception, so triggers and notices
            // still run.
            if (repo != null)
                return repo.Name;

            return string.Empty;
        }

        /// <summary>
        /// Returns BranchInfo.Name from the registered BranchHandler, or an empty string when the
        /// branch is not found.
        /// </summary>
        static string GetFullBranchName(RepId repId, long brId)
        {
            IBranchHandler branchHandler = (IBranchHandler)
                ServiceGarage.Get().FindExternalService("BranchHandler");

            BranchInfo br = branchHandler.GetBranchInfo(repId, brId);

            if (br != null)
                return br.Name;

            return string.Empty;
        }

        /// <summary>
        /// Returns an array aligned with brIds where entry i describes brIds[i] or stays null;
        /// example: brIds {7, 9} with only branch 9 found gives {null, fields for 9}.
        /// </summary>
        static BranchNotificationFields[] GetFullBranchNames(RepId repId, long[] brIds)
        {
            IBranchHandler branchHandler = (IBranchHandler)
                ServiceGarage.Get().FindExternalService("BranchHandler");

            // One batch call for all ids.
            List<BranchInfo> branches = branchHandler.GetBranchInfos(
                repId, new List<long>(brIds));

            // Indexed by Id so the output follows brIds order, not the handler's order.
            Dictionary<long, BranchInfo> dict = new Dictionary<long, BranchInfo>();

            foreach (BranchInfo br in branches)
            {
                if (br == null)
                    continue;

                // A repeated id overwrites the earlier entry.
                dict[br.Id] = br;
            }

            // Same length as brIds, so callers can index it alongside their own parallel data.
            BranchNotificationFields[] result = new BranchNotificationFields[brIds.Length];

            // Lives for this call only, so each owner's name is resolved once per call.
            Dictionary<SEID, string> cache = new Dictionary<SEID, string>();

            for (int i = 0; i < result.Length; i++)
            {
                BranchInfo br;
                // Ids the handler did not return leave null entries.
                if (!dict.TryGetValue(brIds[i], out br))
                    continue;

                // The fields come from BranchId, BranchName, the resolved owner name and Comment.
                result[i] = new BranchNotificationFields(
                    br.BranchId, br.BranchName, GetOwnerName(br.Owner, cache), br.Comment);
            }

            return result;
        }

        /// <summary>
        /// Resolves an owner's name, consulting and filling the per-call cache.
        /// </summary>
        static string GetOwnerName(SEID owner, Dictionary<SEID, string> cache)
        {
            // A null owner yields an empty string and is never cached.
            if (owner == null)
                return string.Empty;

            string result;
            // Cache hit skips the security lookup.
            if (cache.TryGetValue(owner, out result))
                return result;

            result = SecurityFactory.GetNameFromSeid().GetNameFromSeid(owner);

            // Add is used because this point is reached only after TryGetValue missed.
            cache.Add(owner, result);

            return result;
        }

        /// <summary>
        /// Attribute name through the registered AttributeHandler, or an empty string when the
        /// attribute is not found.
        /// </summary>
        static string GetAttributeName(RepId repId, long attributeId)
        {
            IAttributeHandler attrHandler = (IAttributeHandler)
                ServiceGarage.Get().FindExternalService("AttributeHandler");

            AttributeInfo attrInfo = attrHandler.GetAttributeInfo(repId, attributeId);

            if (attrInfo != null)
                return attrInfo.Name;

            return string.Empty;
        }

        /// <summary>
        /// Single point where security failures become trigger runs; each wrapper calls it before
        /// rethrowing.
        /// </summary>
        static void OnSecurityException(CmSecurityException e)
        {
            TriggerManager.RunSecurityTriggers(e);
        }

        /// <summary>
        /// True only when the call is a retry per CallLog and the daemon already holds an operation
        /// of type t for trId; log names the operation in the info message.
        /// </summary>
        static bool IsRetryCallAndOperationAlreadyLaunched(
            Guid trId,
            Type t,
            string log)
        {
            // A first call returns false here even if an operation is queued.
            if (!CallLog.IsMethodRetry())
                return false;

            // A retry with nothing queued also returns false, so the caller starts the operation.
            if (!ReplicatorDaemon.Get().OperationAlreadyQueued(trId, t))
                return false;

            mLog.InfoFormat(
                "{0} operation tried to be retried but it was already enqueued", log);

            return true;
        }

        /// <summary>
        /// A branch id of -1 counts as a shelve.
        /// </summary>
        static bool IsShelve(long brId)
        {
            return brId == -1;
        }

        /// <summary>
        /// Reads a review through the data layer, opening an explicit transaction only when none is
        /// active and committing or rolling back only what it opened.
        /// </summary>
        ReviewInfo GetReviewInfo(RepId repId, long reviewId)
        {
            Guid currentTransaction = TransactionManager.Get().GetCurrentTransaction();

            // Both Guid.Empty and NO_TRANSACTION count as no active transaction.
            bool createImplicitTransaction =
                currentTransaction.Equals(Guid.Empty) ||
                currentTransaction.Equals(Constants.NO_TRANSACTION);

            // An active transaction is reused and left to its owner.
            if (createImplicitTransaction)
                TransactionManager.Get().Explicit.Create();

            try
            {
                ReviewInfo info = Data.DataQueryFactory.Get().GetReviewInfo(repId, reviewId);

                // Commits only the transaction opened here.
                if (createImplicitTransaction)
                    TransactionManager.Get().Explicit.Commit();

                return info;
            }
            catch {

                // Rolls back only what this method opened, then rethrows the original exception.
                if (createImplicitTransaction)
                    TransactionManager.Get().Explicit.Rollback();

                throw;
            }
        }

        /// <summary>
        /// Same transaction handling as GetReviewInfo; the comment is loaded first because its
        /// ReviewId locates the review.
        /// </summary>
        void GetReviewInfoFromCommentId(
            RepId repId,
            long commentId,
            out ReviewInfo reviewInfo,
            out ReviewCommentInfo commentInfo)
        {
            Guid currentTransaction = TransactionManager.Get().GetCurrentTransaction();

            bool createImplicitTransaction =
                currentTransaction.Equals(Guid.Empty) ||
                currentTransaction.Equals(Constants.NO_TRANSACTION);

            if (createImplicitTransaction)
                TransactionManager.Get().Explicit.Create();

            try 
            { 
                // Loaded inside the transaction opened above when there was none.
                commentInfo = Data.DataQueryFactory.Get().GetReviewCommentInfo(repId, commentId);
                // Uses the comment's ReviewId, so this read depends on the comment lookup.
                reviewInfo = Data.DataQueryFactory.Get().GetReviewInfo(repId, commentInfo.ReviewId);

                if (createImplicitTransaction)
                    TransactionManager.Get().Explicit.Commit();
            }
            catch
            {
                if (createImplicitTransaction)
                    TransactionManager.Get().Explicit.Rollback();
            
                throw;
            }
        }

        /// <summary>
        /// Shared by the public and peer ContactServer; it rethrows with a bare throw after the
        /// security triggers.
        /// </summary>
        static void DoContactServer(
            string server,
            IReplicationHandler replicationHandler)
        {
            try
            {
                replicationHandler.ContactServer(server);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw;
            }
        }

        /// <summary>
        /// Shared local step for certificate installation on both entry points.
        /// </summary>
        static void DoInstallServerCertificate(
            PlasticCertInfo cert,
            bool addToStore,
            IInfoHandler infoHandler)
        {
            try
            {
                infoHandler.InstallServerCertificate(cert, addToStore);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Shared local step for the encryption setting on both entry points.
        /// </summary>
        static void DoSetServerEncryption(
            string server,
            EnumCompressionType encryption,
            string password,
            IInfoHandler infoHandler)
        {
            try
            {
                infoHandler.SetServerEncryption(server, encryption, password);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local commit: unregisters the id before committing.
        /// </summary>
        static void DoRepCommitTransaction(
            Guid trId,
            IRepositoryHandler repHandler)
        {
            try
            {
                // After this line the instance no longer claims the id for peers.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterOperation(trId);

                repHandler.RepCommitTransaction(trId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local rollback: drops pending trigger data, unregisters the id, then rolls back.
        /// </summary>
        static void DoRepRollbackTransaction(
            Guid trId,
            IRepositoryHandler repHandler)
        {
            try
            {
                // A rolled-back checkin never runs its queued after-triggers; commit keeps that
                // data for ExecuteAfterTrigger.
                PendingTriggerCache.Get().CleanPendingTriggerData(trId);

                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterOperation(trId);

                repHandler.RepRollbackTransaction(trId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local changeset lookup by number shared by the routed and peer entry points.
        /// </summary>
        static ChangesetInfo DoGetChangesetInfoByNumber(
            RepId repId,
            long csNumber,
            IItemHandler itemHandler)
        {
            try
            {
                return itemHandler.GetChangesetInfo(repId, csNumber);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local after-trigger run shared by the routed and peer entry points.
        /// </summary>
        static void DoExecuteAfterTrigger(
            Guid trId,
            ITriggerHandler triggerHandler)
        {
            try
            {
                triggerHandler.ExecuteAfterTrigger(trId);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local import: skips retries already queued, runs write-before triggers from the uploaded
        /// package, then imports.
        /// </summary>
        static void DoImportPacakge(
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan,
            Guid trId,
            IReplicationHandler replicationHandler)
        {
            try
            {
                // Returns before triggers, so a retried import does not run them twice.
                if (IsRetryCallAndOperationAlreadyLaunched(
                        trId, typeof(ImportPackageOperation), "ImportPackageOperation"))
                    return;

                // Triggers run against the package file stored for this transaction.
                ProcessBeforeReplicationWrite(repId);

                replicationHandler.ImportPackage(
                    repId, translationMode, translationTable, timespan);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Large-offset read sharing GetPackage's last-piece read-after trigger handling.
        /// </summary>
        static byte[] DoGetBigPackage(
            Guid tr,
            long offset,
            int size,
            IReplicationHandler replicationHandler)
        {
            try
            {
                byte[] package = replicationHandler.GetBigPackage(tr, offset, size);

                if (package == null)
                    return null;

                // Only the last piece leads to the read-after triggers.
                if (!ReplicatorDaemon.Get().PackageIsLastSegment)
                    return package;

                ReplicatorDaemon.OpInfoForTrigger opInfo =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(tr);

                ProcessAfterReplicationRead(opInfo);

                return package;
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local large-offset send shared by both entry points.
        /// </summary>
        static void DoSendBigPackage(
            Guid tr,
            long offset,
            byte[] data,
            IReplicationHandler replicationHandler)
        {
            try
            {
                replicationHandler.SendBigPackage(tr, offset, data);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local object data write shared by both entry points.
        /// </summary>
        static void DoReplicationSetObjectData(
            Guid tr,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists,
            IReplicationHandler replicationHandler)
        {
            try
            {
                replicationHandler.ReplicationSetObjectData(
                    tr, repId, data, bCheckDataExists);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local status query shared by both entry points.
        /// </summary>
        static ReplicationStatus DoGetStatus(
            Guid tr,
            ReplicationStatus.RequestSource source,
            IReplicationHandler replicationHandler)
        {
            try
            {
                return replicationHandler.GetStatus(tr, source);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local cancel: unregisters the main or sub operation before cancelling; no trigger runs
        /// on cancel.
        /// </summary>
        static void DoCancel(
            Guid tr,
            IReplicationHandler replicationHandler)
        {
            try
            {
                // Unregistered first, so peers stop routing the id here.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterMainOrSubOperation(tr);

                replicationHandler.Cancel(tr);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Local finish: picks after-triggers from the operation type the daemon recorded; example:
        /// RemotePushOperation runs read-after triggers then Finish, RemoteFetchOperation runs
        /// Finish then write-after triggers.
        /// </summary>
        static void DoFinish(
            Guid tr,
            IReplicationHandler replicationHandler)
        {
            try
            {
                // Unregistered before the handler call.
                if (ServerConf.Get().IsMultiInstanceServer())
                    MultiIntanceRunningOperation.UnregisterMainOrSubOperation(tr);

                // With caches disabled the daemon is not consulted and no after-trigger runs.
                if (ServerConf.Get().AreCachesDisabled())
                {
                    replicationHandler.Finish(tr);
                    return;
                }

                // Operation info must be read before Finish.
                ReplicatorDaemon.OpInfoForTrigger opInfo =
                    ReplicatorDaemon.Get().GetOperationInformationForTrigger(tr);

                // A retried Finish with no info returns without calling the handler again.
                if (opInfo == null && CallLog.IsMethodRetry())
                    return;

                // A first call without info still finishes, without triggers.
                if (opInfo == null)
                {
                    replicationHandler.Finish(tr);
                    return;
                }

                // Push read-after triggers run before Finish.
                if (opInfo.Type == typeof(RemotePushOperation))
                    ProcessAfterReplicationRead(opInfo);

                // Runs for every recorded operation type.
                replicationHandler.Finish(tr);

                // Any type other than fetch or package import returns here with no write trigger.
                if (opInfo.Type != typeof(RemoteFetchOperation)
                    && opInfo.Type != typeof(ImportPackageOperation))
                    return;

                // Write-after triggers run only after Finish succeeded.
                ProcessAfterReplicationWrite(opInfo.Type, opInfo.BasicInfo);
            }
            catch (CmSecurityException e)
            {
                OnSecurityException(e);
                throw e;
            }
        }

        /// <summary>
        /// Example: Cloud1 gives false; no cloud mode gives true; Cloud2 gives true only for a name
        /// starting with the deleted-repository prefix.
        /// </summary>
        static bool CanAddRepository(string repositoryName)
        {
            // Cloud1 refuses every name.
            if (ServerConf.Get().IsCloud1())
                return false;

            // Non-cloud servers accept any name.
            if (!ServerConf.Get().IsCloud2())
                return true;

            // Only names carrying this prefix pass in Cloud2.
            return repositoryName.StartsWith("__DELETED__");
        }

        /// <summary>
        /// Turns server events into calls on the web socket trigger service; each method returns
        /// quietly when ServiceGarage has no such service.
        /// </summary>
        static class WebSocketNotifier
        {
            /// <summary>
            /// Sends one notice per object id that resolves to a branch, pairing it with the value
            /// at the same index.
            /// </summary>
            internal static void NotifyBranchAttributeChanged(
                RepId repId,
                long attributeId,
                LongArray objectIds,
                string[] attributeValues)
            {
                IWebSocketTriggerService wsTriggerService =
                    ServiceGarage.Get().GetWebSocketTriggerService();

                // No service means no notice and no lookups.
                if (wsTriggerService == null)
                    return;

                // Checked before the name lookups, so they are skipped when nobody listens.
                if (!wsTriggerService.NeedNotifyBranchAttributeChanged())
                    return;

                // Repository and attribute names are resolved once for all notices.
                string repName = GetRepositoryName(repId);

                string attrName = GetAttributeName(repId, attributeId);

                // Each object id is treated as a branch id; ids that are not branches give null
                // entries.
                BranchNotificationFields[] fullBranchNames =
                    GetFullBranchNames(repId, objectIds.Data);

                // attributeValues[i] pairs with fullBranchNames[i], which follows objectIds order.
                for (int i = 0; i < fullBranchNames.Length; i++)
                {
                    if (fullBranchNames[i] == null)
                        continue;

                    // The service is fetched again from ServiceGarage for each notice.
                    ServiceGarage.Get().GetWebSocketTriggerService().NotifyBranchAttributeChanged(
                            repName,
                            fullBranchNames[i].Id,
                            fullBranchNames[i].FullName,
                            attrName,
                            attributeValues[i],
                            fullBranchNames[i].Owner,
                            fullBranchNames[i].Comment
                        );
                }
            }

            /// <summary>
            /// Sends a new-changesets notice for the repository and branch names; no NeedNotify
            /// check.
            /// </summary>
            internal static void NotifyNewChangesets(
                RepId repId,
                long brId)
            {
                IWebSocketTriggerService wsTriggerService =
                    ServiceGarage.Get().GetWebSocketTriggerService();

                if (wsTriggerService == null)
                    return;

                // An unknown repository or branch yields an empty name in the notice.
                wsTriggerService.NotifyNewChangesets(
                    GetRepositoryName(repId), GetFullBranchName(repId, brId));
            }

            /// <summary>
            /// Sends a status notice for a review targeting a branch; other targets are ignored.
            /// </summary>
            internal static void NotifyCodeReviewChanged(
                RepId repId,
                ReviewInfo rwInfo)
            {
                IWebSocketTriggerService wsTriggerService =
                    ServiceGarage.Get().GetWebSocketTriggerService();

                if (wsTriggerService == null)
                    return;

                if (rwInfo.TargetType != ObjectType.Branch)
                    return; // not supported at the time of this writing

                // Skipped when the service does not want review events.
                if (!wsTriggerService.NeedNotifyCodeReviewChanged())
                    return;

                string repName = GetRepositoryName(repId);

                // Wraps the single target id so GetFullBranchNames can be reused.
                BranchNotificationFields[] fullBranchNames =
                    GetFullBranchNames(repId, new long[] { rwInfo.TargetId });

                // GetFullBranchNames always returns one entry for one id, but that entry may be
                // null, and the guard also catches a null entry.
                if (
                    fullBranchNames == null
                    || fullBranchNames.Length != 1
                    || fullBranchNames[0] == null
                   )
                {
                    // Logs title, repository name and id, then returns with no notice.
                    mLog.WarnFormat(
                        "Unable to find a valid branch for code review [{0}] " +
                        "on rep [{1} ({2})]. " +
                        "No code review event will be sent " +
                        "to the web socket trigger service.",
                        rwInfo.Title,
                        repName,
                        repId.ToString());

                    return;
                }

                // rwInfo.StatusId carries -1 when called from DeleteReview.
                wsTriggerService.NotifyCodeReviewStatusChanged(
                    repName,
                    fullBranchNames[0].Id,
                    fullBranchNames[0].FullName,
                    fullBranchNames[0].Owner,
                    fullBranchNames[0].Comment,
                    rwInfo.Id,
                    rwInfo.Title,
                    rwInfo.StatusId);
            }
        }

        /// <summary>
        /// Immutable carrier of the four values a branch notice needs, built by GetFullBranchNames.
        /// </summary>
        class BranchNotificationFields
        {
            internal BranchNotificationFields(
                long id, string fullName, string owner, string comment)
            {
                Id = id;
                FullName = fullName;
                Owner = owner;
                Comment = comment;
            }

            /// <summary>
            /// Readonly fields are set only in the constructor.
            /// </summary>
            internal readonly long Id;
            internal readonly string FullName;
            internal readonly string Owner;
            internal readonly string Comment;
        }

        /// <summary>
        /// Shared logger named "Trigger", used for warnings and retry notices in this class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Trigger");
    }
}
