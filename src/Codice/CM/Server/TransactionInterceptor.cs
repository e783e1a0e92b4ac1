/*
 * Wraps the server's item, repository, branch, label, link, attribute, security, replication,
 * info, trigger, review and lock operations in one common envelope before passing each call to the
 * matching handler. A wrapped call first runs OnInit, which records organization and repository in
 * the call log, rejects work while the server is busy, initializes the core services on first use,
 * can open an explicit transaction, saves the caller's transaction id, checks the license and
 * opens an implicit transaction. Many writes then refuse to run while backup mode covers the
 * target repository or the organization. On return OnSuccess commits the implicit transaction; on
 * failure OnError logs, rolls back and hands back a CmException for the caller to rethrow. A few
 * cheap queries skip the envelope and only fill the call log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using static Codice.CM.Server.PerfCounters.BlobPerformance;
using PlasticPipe.Server;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Each of the twelve handler interfaces is implemented by forwarding, almost always to the
    /// handler field of the same area, so a caller sees the handler's contract with transaction
    /// handling, backup checks, logging and exception conversion added around it.
    /// </summary>
    public class TransactionInterceptor :
        BaseInterceptor,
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
        ILockHandler
    {
        /// <summary>
        /// Shuts down the base services first and the transaction manager last. The manager is
        /// reached through the static TransactionManager.Get(), so shutting it down here affects
        /// every caller of that accessor, not just this instance.
        /// </summary>
        public override void ShutdownService()
        {
            base.ShutdownService();

            TransactionManager.Get().Shutdown();
        }

        /// <summary>
        /// Entry point for calls that are not tied to one repository. It logs RepId.Invalid as the
        /// repository and opens only the implicit transaction, never an explicit one.
        /// </summary>
        void OnInit(object handler)
        {
            OnInitRepId(RepId.Invalid, handler);
        }

        /// <summary>
        /// Standard entry point for repository-scoped calls. The repository id only feeds the call
        /// log here; the backup check that uses it is done separately by each caller inside its own
        /// try block.
        /// </summary>
        void OnInitRepId(RepId repId, object handler)
        {
            OnInit(repId, handler, false);
        }

        /// <summary>
        /// Entry point for calls that need an explicit transaction in addition to the per-call
        /// implicit one. A caller that uses it must pass its errors to
        /// OnErrorWithExplicitTransaction, and must commit the explicit transaction itself if it
        /// should end with the call, as MergeTo does; StartFetch and StartPush commit only the
        /// implicit one.
        /// </summary>
        void OnInitWithExplicitTransaction(RepId repId, object handler)
        {
            OnInit(repId, handler, true);
        }

        /// <summary>
        /// Order matters. The call log gets organization and repository first, so even the
        /// busy-server rejection is attributed to the right caller. The busy check comes before
        /// lazy service initialization, so no initialization starts on a busy server. A requested
        /// explicit transaction is created before the current transaction id is saved, and the
        /// implicit transaction is created last, after the license check, so if CheckLicenseStatus
        /// throws no implicit transaction is open. Every caller runs this before its try block, so
        /// an exception thrown here skips OnError, its rollback and its CmException conversion.
        /// </summary>
        void OnInit(RepId repId, object handler, bool bCreateExplicitTransaction)
        {
            // The numeric organization id comes from GetOrganizationId below, which yields 0 when
            // no lookup is configured or the lookup fails.
            var organization = CmCallContext.Current.GetOrganization();

            CallLog.SetOrganization(organization, GetOrganizationId(organization));
            CallLog.SetRepId(repId);

            // A busy server rejects the call at once with the SERVICE_NOT_INITIALIZED key instead
            // of waiting, and nothing has been opened yet that would need rolling back.
            if (ServerStatus.Get().IsServerBusy())
                throw new CmException("SERVICE_NOT_INITIALIZED");

            // This check takes no lock, so the common case skips the synchronized initializer
            // entirely; every thread that sees the server uninitialized goes into the locked
            // method, which checks the status again.
            if (!ServerStatus.Get().IsServerInitialized())
                InitServicesBasedInServerType(mGarage);

            // The flag is true only on OnInitWithExplicitTransaction, so the explicit transaction
            // exists before the current id is saved and before the implicit transaction is
            // created.
            if (bCreateExplicitTransaction)
                TransactionManager.Get().Explicit.Create();

            // Hands the transaction id carried by the call context to the manager before the
            // implicit transaction is created.
            TransactionManager.Get().SaveCurrentTransaction(
                CmCallContext.Current.GetCurrentTransaction());

            // Runs after the explicit transaction may have been created but before the implicit
            // one, so a license failure leaves no implicit transaction to roll back.
            ServerStatus.Get().CheckLicenseStatus();

            // Reaching this line means the call has an implicit transaction; the calling method
            // then commits it through OnSuccess or rolls it back through OnError.
            TransactionManager.Get().Implicit.Create();
        }

        /// <summary>
        /// MethodImplOptions.Synchronized on a static method locks on the type, so concurrent first
        /// calls from every interceptor instance queue up here one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        static void InitServicesBasedInServerType(ServiceGarage garage)
        {
            //Note: ServerStatus have to be checked again because
            //some thread could be waiting into the lock
            if (ServerStatus.Get().IsServerInitialized())
                return;

            // Nine services are initialized by name in this fixed order; replication, review and
            // lock handlers are not in the list, so a new handler that needs InitService at
            // startup has to be added here.
            string[] services = new string[]{
            "AttributeHandler",
            "BranchHandler",
            "ItemHandler",
            "LinkHandler",
            "MarkerHandler",
            "RepositoryHandler",
            "SecurityHandler",
            "InfoHandler",
            "TriggerHandler"
            };

            // FindService's result is cast straight to ICmService, so a name the garage cannot
            // resolve ends in an exception during the first call, and services earlier in the list
            // stay initialized.
            foreach (string service in services)
            {
                ICmService handler = ((ICmService)garage.FindService(service));
                handler.InitService();
            }
        }

        /// <summary>
        /// Commits only the implicit transaction. Explicit transactions are committed by the
        /// caller, as in MergeTo, or are left open for later calls, as in the replication starters.
        /// </summary>
        void OnSuccess()
        {
            TransactionManager.Get().Implicit.Commit();
        }

        /// <summary>
        /// Default error path: only the implicit transaction is rolled back, and any explicit
        /// transaction is left untouched.
        /// </summary>
        Exception OnError(Exception e)
        {
            return OnError(e, false);
        }

        /// <summary>
        /// Error path for calls that may have opened an explicit transaction; the explicit rollback
        /// is tried first and the implicit rollback still runs afterwards.
        /// </summary>
        Exception OnErrorWithExplicitTransaction(Exception e)
        {
            return OnError(e, true);
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so each wrapper rethrows from its own
        /// catch. A CmException comes back as the same instance; anything else is wrapped as
        /// UNEXPECTED_ERROR with the original attached and its message copied, so wrappers that
        /// rethrow the returned value pass only CmException upward. The explicit rollback goes
        /// through SafeRollBackExplicitTransaction, so its failure cannot hide the original error,
        /// while an exception from the implicit rollback leaves this method before CallLog.SetError
        /// runs.
        /// </summary>
        Exception OnError(Exception e, bool bExplictTransaction)
        {
            LogError(e);

            // Runs before the implicit rollback, so the explicit transaction is dealt with first
            // even though it was created earlier in OnInit.
            if (bExplictTransaction)
                SafeRollBackExplicitTransaction();

            TransactionManager.Get().Implicit.Rollback();

            CallLog.SetError(e);

            // Known server errors keep their type and message key, so clients can tell them apart;
            // only unexpected exceptions get the generic key.
            if (e is CmException)
                return e;

            return new CmException(e, "UNEXPECTED_ERROR", e.Message);
        }

        /// <summary>
        /// Always writes one error line with the message and the version of the executing assembly.
        /// Only when debug is enabled does it add the stack trace and then walk the InnerException
        /// chain, one debug line per level; for example, a wrapper around an IOException around a
        /// SocketException yields three debug lines after the error line.
        /// </summary>
        static void LogError(Exception e)
        {
            mOperationsLog.ErrorFormat("OnError catching exception [{0}] - Plastic server version: {1}", 
                e.Message, Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // Stack traces stay out of the log unless debug logging is enabled; since wrappers
            // rethrow with throw ex, this debug output is the only place where the original trace
            // is kept.
            if (!mOperationsLog.IsDebugEnabled())
                return;

            mOperationsLog.DebugFormat("OnError catching exception {0}\n{1}\n", e.Message, e.StackTrace);

            Exception currentException = e.InnerException;
            // The loop ends at the first null InnerException, so a chain of any depth is logged in
            // order from the outer exception inward.
            while (currentException != null)
            {
                mOperationsLog.DebugFormat("OnError catching inner exception {0}\n{1}\n",
                    currentException.Message, currentException.StackTrace);
                currentException = currentException.InnerException;
            }
        }

        /// <summary>
        /// Rolls back the explicit transaction named by the call context's current transaction id.
        /// Any exception is logged and dropped, so OnError still goes on to the implicit rollback
        /// and the exception conversion.
        /// </summary>
        void SafeRollBackExplicitTransaction()
        {
            try
            {
                TransactionManager.Get().Explicit.Rollback(CmCallContext.Current.GetCurrentTransaction());
            }
            catch(Exception ex)
            {
                mOperationsLog.ErrorFormat(
                    "An error occurred when trying to rollback an explicit transaction: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Maps a secured object to the repository whose backup state and call-log entry apply. An
        /// object inside a repository gives its RepId, a RepositoryInfo is its own repository, and
        /// anything else gives RepId.Invalid, so its backup check and error message refer to the
        /// repositories database (see GetBackupDatabaseName).
        /// </summary>
        static RepId GetRepIdForObject(ObjectInfo objInfo)
        {
            if (objInfo is ObjectInRepInfo)
                return ((ObjectInRepInfo)objInfo).RepId;

            if (objInfo is RepositoryInfo)
                return ((RepositoryInfo)objInfo).Id;

            return RepId.Invalid;
        }

        /////////////////////////////
        //     ItemHandler
        /////////////////////////////

        public void MoveChangeset(RepId repId, long changesetId, long branchId)
        {
            // Initialization runs before the try, so a busy server or a license failure reaches
            // the caller without OnError. Inside, the backup check runs before the move, so the
            // move is not attempted while backup mode is on for the repository.
            OnInitRepId(repId, mItemHandler);

            try
            {
                // IsBackupInProgress resolves the organization from mGetOrganizationId and asks
                // BackupMode about this repository. The BACKUP_IN_PROGRESS error is thrown inside
                // the try, so it goes through OnError like any handler failure and rolls back the
                // implicit transaction.
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.MoveChangeset(repId, changesetId, branchId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                // OnError hands back the exception to raise: the same CmException, or an
                // UNEXPECTED_ERROR wrapper. throw ex starts a new stack trace here, so the
                // original trace survives only in the debug log written by LogError.
                ex = OnError(ex);
                throw ex;
            }
        }

        public bool DeleteChangeset(RepId repId, long changesetId)
        {
            // Same envelope as MoveChangeset. The result is returned only after OnSuccess, so an
            // exception from the commit goes through OnError and replaces the handler's answer.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                bool result = mItemHandler.DeleteChangeset(repId, changesetId);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void ResetRepositoryDateIfEmpty(RepId repId, ulong utcTimeTicks)
        {
            // utcTimeTicks is passed through untouched; whether a repository counts as empty, and
            // what is reset, is decided by the item handler, not here.
            OnInitRepId(repId, mItemHandler);

            try
            {
                // Guarded like the other writes, so the reset is not attempted while backup mode
                // covers the repository.
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.ResetRepositoryDateIfEmpty(repId, utcTimeTicks);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Archives file data segments to a volume
        /// </summary>
        /// <param name="repId">Repository ID</param>
        /// <param name="segments">Array of ArchiveSegments</param>
        /// <param name="volume">Target archive volume</param>
        /// <param name="comment">Comment associated with the archive operation</param>
        /// <param name="baseFileName">File name prefix for objects associated with
        /// this operation. This will be the name of the folder that will be created on the
        /// target volume.</param>
        public void ArchiveData(
                RepId repId,
                ArchiveSegment[] segments,
                Guid volume,
                string comment,
                string baseFileName)
        {
            // Archiving moves stored data, so it sits behind the backup check like the other
            // writes. The five arguments go to the handler unchanged, and no checks on segments or
            // baseFileName are done here.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.ArchiveData(repId,
                        segments,
                        volume,
                        comment,
                        baseFileName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Unarchives minor revisions
        /// </summary>
        /// <param name="repId">Repository ID</param>
        /// <param name="revIds">Revisions to unarchive</param>
        public void UnarchiveData(RepId repId, LongArray revIds)
        {
            // Guarded the same way as ArchiveData, because bringing revisions back also changes
            // stored data; revIds goes to the handler as given.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.UnarchiveData(repId, revIds);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public DiffResult Diff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags)
        {
            // Read-only path: there is no backup check, so diffs keep working while the repository
            // is being backed up. The implicit transaction is still opened and committed around
            // the call.
            OnInitRepId(repId, mItemHandler);

            try
            {
                DiffResult res = this.mItemHandler.Diff(
                    repId, srcCsetId, dstCsetId, flags);

                OnSuccess();
                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public DiffResult DiffWithChanges(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            SerializedTreeChangedNode srcChangedTree,
            SerializedTreeChangedNode dstChangedTree,
            DiffModifiers flags)
        {
            // Like Diff, but also forwards the changed trees sent by the client for both sides; it
            // is a read as well, so no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                DiffResult res = this.mItemHandler.DiffWithChanges(
                    repId, srcCsetId, dstCsetId, srcChangedTree, dstChangedTree, flags);

                OnSuccess();
                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public DiffResult SubtreeDiff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags)
        {
            // Diff limited to cmPath. Nothing here checks the path; an unknown path surfaces as a
            // handler exception that OnError converts.
            OnInitRepId(repId, mItemHandler);

            try
            {
                DiffResult res = this.mItemHandler.SubtreeDiff(
                    repId, srcCsetId, dstCsetId, cmPath, flags);

                OnSuccess();
                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void Obliterate(RepId repId, LongArray itemIds)
        {
            // Obliterating items is destructive, so the backup check runs before the handler sees
            // itemIds, and the whole removal shares one implicit transaction.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.Obliterate(repId, itemIds);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public RevisionInfo GetRevisionInfo(RepId repId, long revisionId)
        {
            // Plain read; the only thing added here is the implicit transaction that is committed
            // around it.
            OnInitRepId(repId, mItemHandler);

            try
            {
                RevisionInfo res = this.mItemHandler.GetRevisionInfo(repId, revisionId);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }


       public RevisionInfoArray GetRevisionsInfo(RepId repId, List<long> revisionIds)
{
            // Batch form of GetRevisionInfo. The whole list shares one implicit transaction, so a
            // failure on any id rolls back and no partial result is returned.
            OnInitRepId(repId, mItemHandler);

            try
            {
                RevisionInfoArray res =
                    this.mItemHandler.GetRevisionsInfo(repId, revisionIds);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public DataPacket GetObjectData(RepId repId, long objId, EnumDataType dataType, ulong segment)
        {
            // Two measurements wrap the read. The ConcurrentTimer token from Enter goes back to
            // Exit in finally, so the timer span includes OnInitRepId. The TickCount taken after
            // initialization goes to Counter.LogGetObjectDataTime, so that figure leaves
            // initialization time out.
            int timer = mGetObjectDataTimer.Enter();
            OnInitRepId(repId, mItemHandler);
            int time = Environment.TickCount;
            // No backup check: reading object data goes on during a backup.
            try
            {
                DataPacket data = this.mItemHandler.GetObjectData(
                    repId, objId, dataType, segment);

                OnSuccess();

                return data;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
            finally
            {
                // finally runs on success and on failure, so failed reads are timed as well as
                // successful ones.
                Counter.LogGetObjectDataTime(time);
                mGetObjectDataTimer.Exit(timer);
            }
        }

        public DataPacket GetObjectsData(RepId repId, LongArray revIds, EnumDataType[] types, ULongArray segments)
        {
            // Batch read that shares the GetObjectData timer and counter, so single and batched
            // reads are reported under the same performance name.
            int timer = mGetObjectDataTimer.Enter();
            OnInitRepId(repId, mItemHandler);
            int time = Environment.TickCount;
            try
            {
                DataPacket data = this.mItemHandler
                    .GetObjectsData(repId, revIds, types, segments);

                OnSuccess();

                return data;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
            finally
            {
                Counter.LogGetObjectDataTime(time);
                mGetObjectDataTimer.Exit(timer);
            }
        }

        /// <summary>
        /// Remove file data objects associated with the given IDs
        /// </summary>
        /// <param name="repId">Repository ID</param>
        /// <param name="objIds">Object IDs</param>
        public void RemoveFilesData(RepId repId, LongArray objIds)
        {
            // Removing stored file data is a write, so it is refused while backup mode covers the
            // repository.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.RemoveFilesData(repId, objIds);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void SetObjectData(RepId repId, long objId, BaseObjectDataInfo data, ulong segment)
        {
            // Mirror of GetObjectData for writes. The backup check sits inside the timed region,
            // so a BACKUP_IN_PROGRESS rejection is also counted by mSetObjectData and
            // LogSetObjectDataTime.
            int timer = mSetObjectData.Enter();
            OnInitRepId(repId, mItemHandler);
            int time = Environment.TickCount;
            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.SetObjectData(repId, objId, data, segment);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
            finally
            {
                Counter.LogSetObjectDataTime(time);
                mSetObjectData.Exit(timer);
            }
        }

        public void SetObjectsData(RepId repId, LongArray objIds, BaseObjectDataInfo[] datas, ULongArray segments)
        {
            // Batch write sharing the SetObjectData timer. objIds, datas and segments are
            // forwarded as parallel collections, and their lengths are not compared here.
            int timer = mSetObjectData.Enter();
            OnInitRepId(repId, mItemHandler);
            int time = Environment.TickCount;
            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mItemHandler.SetObjectsData(repId, objIds, datas, segments);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
            finally
            {
                Counter.LogSetObjectDataTime(time);
                mSetObjectData.Exit(timer);
            }
        }

        public ChildItem[] GetRevisionChildren(RepId repId, long directoryRevisionId)
        {
            // Lists the children of one directory revision; it is a read, so there is no backup
            // check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                ChildItem[] childs = this.mItemHandler.GetRevisionChildren(
                    repId, directoryRevisionId);

                OnSuccess();

                return childs;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public CheckinException[] TryCheckIn(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            TryCheckinSource tryCiSource)
        {
            // The timer token is taken before initialization and released in finally. The
            // handler's CheckinException array is returned as a normal result, while exceptions
            // actually thrown still go through OnError.
            int timer = mTryCheckInTimer.Enter();
            OnInitRepId(repId, mItemHandler);

            try
            {
                // Guarded even though its conflicts come back as a value, so it is refused while
                // backup mode is on, just like CheckIn.
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                CheckinException[] exs = this.mItemHandler.TryCheckIn(
                    repId, brId, changedTree, tryCiSource);

                OnSuccess();

                return exs;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
            finally
            {
                mTryCheckInTimer.Exit(timer);
            }
        }

        public CheckInResult CheckIn(
            RepId repId,
            long brId,
            SerializedTreeChangedNode changedTree,
            CheckinSource ciSource)
        {
            // Checkin from a serialized changed tree: backup check, then one implicit transaction
            // for the whole checkin, which OnSuccess commits only after the handler returns its
            // result.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                CheckInResult result = this.mItemHandler.CheckIn(
                    repId, brId, changedTree, ciSource);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public CheckInResult CheckIn(RepId repId, long brId, long rootRevId, CheckinSource ciSource)
        {
            // Overload that checks in an existing root revision id instead of a tree, with the
            // same backup check and transaction handling.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                CheckInResult result = this.mItemHandler.CheckIn(repId, brId, rootRevId, ciSource);
 
                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }


        public HistoryBase[] GetRevisionHistory(RepId repId, long itemId)
        {
            // History read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                HistoryBase[] revisions = this.mItemHandler
                    .GetRevisionHistory(repId, itemId);

                OnSuccess();

                return revisions;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public AnnotateNode GetAnnotate(RevisionInfo revInfo)
        {
            // The repository comes from revInfo.RepId, so a null revInfo throws before OnInit and
            // no transaction is opened; that exception is not converted to CmException.
            OnInitRepId(revInfo.RepId, mItemHandler);

            try
            {
                AnnotateNode result = this.mItemHandler.GetAnnotate(revInfo);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public AnnotateNode GetAnnotateGraphForBranchDifferences(RepId repId,
                                                                  long brId,
                                                                  long itemId,
                                                                  long revId)
        {
            // Annotate graph scoped to a branch; it is a read, so there is no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                AnnotateNode result = 
                    this.mItemHandler.GetAnnotateGraphForBranchDifferences(repId, brId, itemId, revId);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public AnnotateNode GetAnnotateGraphForChangesetDifferences(RepId repId,
                                                                    long csetId,
                                                                    long itemId,
                                                                    long revId)
        {
            // Same as the branch form, but scoped to a changeset.
            OnInitRepId(repId, mItemHandler);

            try
            {
                AnnotateNode result =
                    this.mItemHandler.GetAnnotateGraphForChangesetDifferences(repId, csetId, itemId, revId);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public HistoryBase[] GetRevisionTree(RepId repId, long itemId)
        {
            // Always throws a plain Exception without calling OnInit, so no transaction is opened,
            // nothing goes through LogError, and the caller receives an exception that is not a
            // CmException.
            throw new Exception(
                "The revision tree is not available anymore.");
        }

        public ItemInfo GetItemInfo(RepId repId, long itemId)
        {
            // Read of item metadata with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                ItemInfo info = this.mItemHandler.GetItemInfo(repId, itemId);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public string[] GetLastItemNames(RepId repId, LongArray itemIds)
        {
            // Returns the handler's names array for itemIds as it is; no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                string[] names = this.mItemHandler.GetLastItemNames(
                    repId, itemIds);

                OnSuccess();

                return names;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        ///<summary>
        /// This is a experimental feature. It may be adapted or thrown away
        /// in the near future.
        ///</summary>
        public object ExecuteQuery(RepId repId, string query)
        {
            // Initialization runs first, then the query text is written to the operations log at
            // info level before the try, so rejected queries are recorded too.
            OnInitRepId(repId, mItemHandler);

            mOperationsLog.InfoFormat(
               "Execute query on repid: {0}. Query {1}",
               repId, query);

            try
            {
                // Only text that starts with execquery, ignoring case, is blocked during a backup:
                // "ExecQuery ..." is rejected, while text starting any other way runs even in
                // backup mode.
                if (IsBackupInProgress(repId, mGetOrganizationId)
                        && query.StartsWith("execquery", StringComparison.OrdinalIgnoreCase))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                object res = this.mItemHandler.ExecuteQuery(repId, query);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        ///<summary>
        /// This is a experimental feature. It may be adapted or thrown away
        /// in the near future.
        ///</summary>
        public BranchExplorerData GetBranchExplorer(RepId repId, long utcStartTicks, long utcEndTicks)
        {
            // The UTC tick window goes to the handler untouched. It is an info-logged read with no
            // backup check.
            OnInitRepId(repId, mItemHandler);

            mOperationsLog.InfoFormat(
                "Get BranchExplorer information for repository {0}",
                repId);

            try
            {
                BranchExplorerData res =
                    this.mItemHandler.GetBranchExplorer(repId, utcStartTicks, utcEndTicks);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        ///<summary>
        /// This is a experimental feature. It may be adapted or thrown away
        /// in the near future.
        ///</summary>
        public object GetReleaseDiagramInfo(RepId repId, long utcStartTicks, long utcEndTicks, int stage)
        {
            // Adds a stage number to an explorer-style time window; it is a read with no backup
            // check.
            OnInitRepId(repId, mItemHandler);

            mOperationsLog.InfoFormat(
                "Get ReleaseDiagram information for repository {0}",
                repId);

            try
            {
                object res =
                    this.mItemHandler.GetReleaseDiagramInfo(repId, utcStartTicks, utcEndTicks, stage);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public object ExecuteSimpleQuery(RepId repId, Query query)
        {
            // Structured query for one repository. Unlike the text form of ExecuteQuery it has no
            // backup check at all.
            OnInitRepId(repId, mItemHandler);

            mOperationsLog.InfoFormat(
                    "Execute simple query for repository {0}",
                    repId);

            try
            {
                object res =
                    this.mItemHandler.ExecuteSimpleQuery(repId, query);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        
        public object[] ExecuteSimpleQuery(RepIdArray repIds, Query[] queries)
        {
            // Only the first repository id is used, so the call log carries repIds.Data[0] even
            // when the queries cover several repositories. An empty array throws before OnInit, so
            // no transaction is opened. There is no backup check.
            OnInitRepId(repIds.Data[0], mItemHandler);

            mOperationsLog.InfoFormat(
                    "Execute multiple simple query for multiple repositories");

            try
            {
                object[] res =
                    this.mItemHandler.ExecuteSimpleQuery(repIds, queries);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        ///<summary>
        /// This is a experimental feature. It may be adapted or thrown away
        /// in the near future.
        ///</summary>
        public void ChangeRevisionType(
            RepId repId,
            long itemId,
            EnumRevisionType type)
        {
            // Changing a revision type is a write, so it is guarded by backup mode before the
            // handler runs.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mItemHandler.ChangeRevisionType(repId, itemId, type);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        ///<summary>
        /// This is a experimental feature. It may be adapted or thrown away
        /// in the near future.
        ///</summary>
        public void UpdateObject(RepId repId, RepObjectInfo repObjInfo)
        {
            // Generic update of a repository object; guarded by backup mode like the other writes.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mItemHandler.UpdateObject(repId, repObjInfo);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public RevisionInfo ResolveRevSpec(RepId repId, RevSpec spec)
        {
            // Turns a revision spec into a RevisionInfo; it is a read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                RevisionInfo revision = this.mItemHandler.ResolveRevSpec(
                    repId, spec);

                OnSuccess();

                return revision;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ChangesetInfo GetChangesetInfo(RepId repId, long csNumber)
        {
            // Changeset lookup by number, with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetInfo(
                    repId, csNumber);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public List<ChangesetInfo> GetChangesetsInfo(RepId repId, List<long> csNumbers)
        {
            // Batch lookup by numbers inside one implicit transaction; a failure on any number
            // loses the whole list.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetsInfo(
                    repId, csNumbers);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ChangesetInfo GetChangesetInfo(RepId repId, Guid csGuid)
        {
            // Lookup by GUID, the other way of naming the changeset that GetChangesetInfo(RepId,
            // long) takes by number.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetInfo(
                    repId, csGuid);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public MergeResult CalculateMerge(SerializedMergeSource source)
        {
            // The repository comes from source.Data.repInfo.Id. It only calculates, so there is no
            // backup check, unlike MergeTo.
            OnInitRepId(source.Data.repInfo.Id, mItemHandler);

            try
            {
                var result = mItemHandler.CalculateMerge(source);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public CalculateMergeResult InternalCalculateMergeToForXlink(MergeSource source)
        {
            // Takes an unserialized MergeSource and reads repInfo.Id from it directly; it is a
            // calculation with no backup check.
            OnInitRepId(source.repInfo.Id, mItemHandler);
            try
            {
                CalculateMergeResult result = mItemHandler.InternalCalculateMergeToForXlink(source);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public MergeToResult MergeTo(SerializedMergeSource source, string comment)
        {
            // An explicit transaction is added only when ServerConf reports IsCloud1 and the
            // caller's current transaction is an implicit one; in every other case MergeTo runs
            // like any other guarded write.
            bool bCreateExplicitTransasction = ServerConf.Get().IsCloud1()
                && TransactionManager.IsImplicitTransaction(CmCallContext.Current.GetCurrentTransaction());

            if (bCreateExplicitTransasction)
                OnInitWithExplicitTransaction(source.Data.repInfo.Id, mItemHandler);
            else
                OnInitRepId(source.Data.repInfo.Id, mItemHandler);

            try
            {
                // The backup check uses the repository named inside the merge source, the same one
                // that initialization used.
                if (IsBackupInProgress(source.Data.repInfo.Id, mGetOrganizationId))
                    throw BuilBackupInProgressError(source.Data.repInfo.Id, mRepHandler);

                var result = mItemHandler.MergeTo(source, comment);

                // The explicit transaction is committed before the implicit one. If that commit
                // throws, the catch passes the same flag to OnError, so an explicit rollback is
                // still attempted.
                if (bCreateExplicitTransasction)
                    TransactionManager.Get().Explicit.Commit();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                // Passing the flag means an explicit rollback is attempted only when this call
                // created the explicit transaction.
                ex = OnError(ex, bCreateExplicitTransasction);
                throw ex;
            }
        }

        public SerializedTreeNode GetChangesetTree(RepId repId, long csetNumber,
            string cmpath, TreeOptions options)
        {
            // Tree read for a changeset, limited to cmpath and shaped by options; there is no
            // backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetTree(
                    repId, csetNumber, cmpath, options);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }
  
        public SerializedTreeNode GetChangesetCloakedTree(RepId repId, long csetNumber,
            string cmpath, TreeOptions treeOptions, List<string> cloakedRules,
            string mountPath, CloakedOptions cloakedOptions)
        {
            // The cloak rules, mount path and cloak options go to the handler unchanged so it can
            // filter the tree; this is a read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetCloakedTree(repId, csetNumber,
                    cmpath, treeOptions, cloakedRules, mountPath, cloakedOptions);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ChangesetInfo GetFirstChangesetOnBranch(RepId repId, long brId)
        {
            // Read with no backup check; the first changeset is chosen by the handler.
            OnInitRepId(repId, mItemHandler);

            try
            {
                ChangesetInfo ri =
                    this.mItemHandler.GetFirstChangesetOnBranch(repId, brId);

                OnSuccess();

                return ri;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ChangesetInfo GetParentChangesetForBranch(
            RepId repId, long id)
        {
            // Read with no backup check; id is forwarded as given.
            OnInitRepId(repId, mItemHandler);

            try
            {
                ChangesetInfo ri = this.mItemHandler.
                    GetParentChangesetForBranch(repId, id);

                OnSuccess();

                return ri;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ChangesetInfo GetLastChangesetOnBranch(RepId repId, long brId)
        {
            // Read with no backup check; the last changeset is chosen by the handler.
            OnInitRepId(repId, mItemHandler);

            try
            {
                ChangesetInfo ri =
                    this.mItemHandler.GetLastChangesetOnBranch(repId, brId);

                OnSuccess();

                return ri;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedTreeNode GetChangesetTreeForRevision(
            RepId repId,
            long revId,
            TreeOptions options)
        {
            // Tree of the changeset that holds revId; it is a read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetTreeForRevision(
                    repId,
                    revId,
                    options);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedTreeNode GetChangesetTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            TreeOptions options)
        {
            // Same as GetChangesetTreeForRevision, but the revision is named by a spec that the
            // handler resolves.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetTreeForRevisionByRevSpec(
                    repId,
                    revSpec,
                    options);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedTreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId, RevSpec revSpec, string cmPath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions)
        {
            // Cloaked form of the revision-spec tree read; the cloak arguments go to the handler
            // unchanged.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                    repId, revSpec, cmPath, treeOptions, cloakedRules, mountPath, cloakedOptions);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedTreeNode GetPartialChangesetTree(RepId repId, long csetId)
        {
            // Partial tree of one changeset; it is a read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetPartialChangesetTree(repId, csetId);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedTreeNode GetChangesetTreeForVirtualRevision(SerializedMergeSource mergeSource, long itemId)
        {
            // The repository comes from mergeSource.Data.repInfo.Id, so a null merge source throws
            // before initialization.
            OnInitRepId(mergeSource.Data.repInfo.Id, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetTreeForVirtualRevision(mergeSource, itemId);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public Guid[] GetObjectGuids(RepId repId, LongArray objIds)
        {
            // Maps object ids to GUIDs; it is a read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                Guid[] guids = this.mItemHandler.GetObjectGuids(repId, objIds);

                OnSuccess();

                return guids;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public LockRule GetLockRule(string repname)
        {
            // The lock rule is looked up by repository name, so OnInit logs no repository id;
            // there is no backup check.
            OnInit(mItemHandler);

            try
            {
                var result = mItemHandler.GetLockRule(repname);
                OnSuccess();
                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void AddLockRule(RepId repId, string newRule, bool dryRun)
        {
            // Initialization logs no repository even though repId is supplied, and adding the rule
            // has no backup check; dryRun goes to the handler as given.
            OnInit(mItemHandler);

            try
            {
                mItemHandler.AddLockRule(repId, newRule, dryRun);
                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void LockItems(RepId repId, LockRepSource lockSource)
        {
            // There is no backup check here, so locks are accepted while the repository is in
            // backup mode.
            OnInitRepId(repId, mItemHandler);

            try
            {
                mItemHandler.LockItems(repId, lockSource);
                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }


        public void LockExtendedItems(RepId repId, ExtendedLockRepSource lockSource)
        {
            // Extended form of LockItems with the same transaction handling and no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                this.mItemHandler.LockExtendedItems(repId, lockSource);
                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void UnlockItems(RepId repId, string lockServer, LockRepItem[] lockItems)
        {
            // The lock server name and items go to the handler unchanged; no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                this.mItemHandler.UnlockItems(repId, lockServer, lockItems);
                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedSelectorContent GetLastChangesetTreeOnBranch(RepId repId,
            long brId, string cmpath, TreeOptions options)
        {
            // Returns the selector content for the branch head, limited to cmpath; it is a read
            // with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = this.mItemHandler.GetLastChangesetTreeOnBranch(
                    repId, brId, cmpath, options);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }
  
        public SerializedSelectorContent GetLastChangesetCloakedTreeOnBranch(RepId repId,
            long brId, string cmpath, TreeOptions treeOptions, List<string> cloakedRules,
            string mountPath, CloakedOptions cloakedOptions)
        {
            // Cloaked form of GetLastChangesetTreeOnBranch; the cloak arguments go to the handler
            // unchanged.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = this.mItemHandler.GetLastChangesetCloakedTreeOnBranch(
                    repId, brId, cmpath, treeOptions, cloakedRules, mountPath, cloakedOptions);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList GetNewRepositoryIds(RepId repId, int size)
        {
            // Guarded by backup mode, unlike the reads around it; size goes to the handler without
            // a range check here.
            OnInitRepId(repId, mItemHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                IList result = mItemHandler.GetNewRepositoryIds(repId, size);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList<ChangesetInfo> GetChangesetsInfo(RepId repId, IList<Guid> csets)
        {
            // GUID-based batch overload; it is a read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetChangesetsInfo(repId, csets);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns all the changesets in the given branch which are not merged (we call them heads)
        /// </summary>
        public IList<ChangesetInfo> GetNotMergedHeadsOnBranch(RepId repId, long brId)
        {
            // Read with no backup check; the selection of heads is done entirely by the handler.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetNotMergedHeadsOnBranch(repId, brId);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Download graph from heads of all branches from repository.
        /// </summary>
        public IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(RepId repId, IList<long> baseCsets, IList<long> heads)
        {
            // Read over the changeset graph with no backup check; baseCsets and heads go to the
            // handler unchanged.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetUnlinkedFromBaseChangesets(repId, baseCsets, heads);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            ChangesetWalkOptions options)
        {
            // Same walk as the three-argument overload, but with options, and it returns a
            // ChangesetWalkResult instead of a plain list.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetUnlinkedFromBaseChangesets(repId, baseCsets, heads, options);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Download mergelinks from repository.
        /// </summary>
        public IList<MergeLink> GetMergeLinks(RepId repId, ulong fromUtcTicks)
        {
            // fromUtcTicks goes to the handler unchanged as the lower time bound of the download;
            // there is no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                IList<MergeLink> result
                    = mItemHandler.GetMergeLinks(repId, fromUtcTicks);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedRevisionMerges GetRevisionMerges(RepId repId, long objId,
            ObjectType type, MergeChangeType changeType)
        {
            // Merge information for one object, filtered by object type and change type; it is a
            // read with no backup check.
            OnInitRepId(repId, mItemHandler);

            try
            {
                var result = mItemHandler.GetRevisionMerges(repId, objId, type,
                    changeType);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     RepositoryHandler
        /////////////////////////////

        public bool CheckRepositoryExists(string repositoryName)
        {
            // Looked up by name, so OnInit logs no repository id; the name goes to the operations
            // log at info level.
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat(
               "Check repository exists {0}", repositoryName);

            try
            {
                bool result = this.mRepHandler.CheckRepositoryExists(repositoryName);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public RepositoryInfo CreateRepository(string repositoryName)
        {
            // Creation has a server-wide backup check: the check is made with RepId.Invalid, for
            // which the error message names "repositories".
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat(
                "Create repository {0}", repositoryName);

            try
            {
                if (IsBackupInProgress(RepId.Invalid, mGetOrganizationId))
                    throw BuilBackupInProgressError(RepId.Invalid, mRepHandler);

                RepositoryInfo repinfo = this.mRepHandler.CreateRepository(repositoryName);

                OnSuccess();

                return repinfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void AddRepository(string repositoryDb, string repositoryName)
        {
            // Same server-wide check as CreateRepository; both the database and repository names
            // are logged before the check, so refused attempts are still recorded.
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat(
                "Add repository {0} from db {1}", repositoryName, repositoryDb);

            try
            {
                if (IsBackupInProgress(RepId.Invalid, mGetOrganizationId))
                    throw BuilBackupInProgressError(RepId.Invalid, mRepHandler);

                this.mRepHandler.AddRepository(repositoryDb, repositoryName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <param name="repositoryId">repository id to delete</param>
        public void DeleteRepository(RepId repositoryId)
        {
            // Two checks in order: the server-wide one with RepId.Invalid, then the repository's
            // own. Either one blocks the deletion, and the first that matches decides which name
            // the error carries.
            OnInitRepId(repositoryId, mRepHandler);

            mOperationsLog.InfoFormat("Delete repository {0}", repositoryId);

            try
            {
                if (IsBackupInProgress(RepId.Invalid, mGetOrganizationId))
                    throw BuilBackupInProgressError(RepId.Invalid, mRepHandler);

                if (IsBackupInProgress(repositoryId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repositoryId, mRepHandler);

                mRepHandler.DeleteRepository(repositoryId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RenameRepository(RepId repositoryId, string newName)
        {
            // Same two checks as DeleteRepository, so a rename is refused during both server-wide
            // and repository-specific backups.
            OnInitRepId(repositoryId, mRepHandler);

            mOperationsLog.InfoFormat("Rename repository with ID {0} to {1}",
                repositoryId, newName);

            try
            {
                if (IsBackupInProgress(RepId.Invalid, mGetOrganizationId))
                    throw BuilBackupInProgressError(RepId.Invalid, mRepHandler);

                if (IsBackupInProgress(repositoryId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repositoryId, mRepHandler);

                mRepHandler.RenameRepository(repositoryId, newName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public RepositoryInfo[] GetRepositoryList()
        {
            // Read of all repositories with no repository scope and no backup check.
            OnInit(mRepHandler);

            mOperationsLog.Info("Retrieve repository list");

            try
            {
                RepositoryInfo[] repositories
                    = this.mRepHandler.GetRepositoryList();

                OnSuccess();

                return repositories;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public RepositoryInfo GetRepositoryInfo(RepId repositoryId)
        {
            // Read by id with the id logged at info level; there is no backup check.
            OnInitRepId(repositoryId, mRepHandler);

            mOperationsLog.InfoFormat("Get repository info {0}", repositoryId);

            try
            {
                RepositoryInfo repinfo
                    = this.mRepHandler.GetRepositoryInfo(repositoryId);

                OnSuccess();

                return repinfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public RepositoryInfo GetRepositoryInfo(string name)
        {
            // Read by name, so no repository id reaches the call log.
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat("Get repository info {0}", name);

            try
            {
                RepositoryInfo repinfo
                    = this.mRepHandler.GetRepositoryInfo(name);

                OnSuccess();

                return repinfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RepCommitTransaction(Guid trId)
        {
            // Commits the repository transaction trId through the handler, inside this call's own
            // implicit transaction, which OnSuccess then commits.
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat(
                "Commit repository transaction {0}", trId.ToString());

            try
            {
                mRepHandler.RepCommitTransaction(trId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RepRollbackTransaction(Guid trId)
        {
            // A failure here still goes through OnError, which rolls back only this call's
            // implicit transaction, not trId.
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat(
                "Rollback repository transaction {0}", trId.ToString());

            try
            {
                mRepHandler.RepRollbackTransaction(trId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public RepositoryServerInfo GetRepositoryServerInfo()
        {
            // Server-level read with no repository scope.
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat("Get repository server info");

            try
            {
                RepositoryServerInfo info =
                    this.mRepHandler.GetRepositoryServerInfo();

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList CheckRepositoryServerDB()
        {
            // Returns the handler's list of database check results for the server; there is no
            // backup check.
            OnInit(mRepHandler);

            mOperationsLog.InfoFormat("Check repository server database");

            try
            {
                IList result = this.mRepHandler.CheckRepositoryServerDB();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList CheckRepositoryDB(RepId repId)
        {
            // Database check for one repository, logged with its id; there is no backup check.
            OnInitRepId(repId, mRepHandler);

            mOperationsLog.InfoFormat(
                    "Check repository {0} database",
                    repId);

            try
            {
                IList result = this.mRepHandler.CheckRepositoryDB(repId);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public bool CheckConnection()
        {
            // Goes through the full envelope, so on a busy server it throws
            // SERVICE_NOT_INITIALIZED instead of returning false.
            OnInit(mRepHandler);

            mOperationsLog.Info("Check connection");

            try
            {
                var result = this.mRepHandler.CheckConnection();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Skips the envelope: only the caller's user and organization go into the call log, with
        /// no busy check, no lazy initialization and no transaction, and handler exceptions are not
        /// converted.
        /// </summary>
        public SEIDWorkingMode GetWorkingMode()
        {
            SetCallerInfoOnCallLog();

            mOperationsLog.Info("Get working mode");

            return mRepHandler.GetWorkingMode();
        }

        public bool CheckConnection(string repName)
        {
            // Same as the parameterless CheckConnection, with the repository name passed to the
            // handler.
            OnInit(mRepHandler);

            mOperationsLog.Info("Check connection");

            try
            {
                var result = this.mRepHandler.CheckConnection(repName);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     AttributeHandler
        /////////////////////////////

        /// <summary>
        /// this method creates an attribute within a repository
        /// </summary>
        public AttributeInfo CreateAttribute(RepId repId, AttributeInfo mkInfo)
        {
            // The log line prints mkInfo.RepId, while the backup check and the handler use the
            // repId argument, so the two can differ if the caller sends mismatched values.
            OnInitRepId(repId, mAttributeHandler);

            mOperationsLog.InfoFormat(
                "Create attribute {0} at repository Id {1}", mkInfo.Name, mkInfo.RepId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                AttributeInfo attributeInfo = mAttributeHandler.CreateAttribute(
                    repId, mkInfo);

                OnSuccess();

                return attributeInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method deletes an attribute within a repository
        /// </summary>
        public void DeleteAttribute(RepId repId, long attributeId)
        {
            // Deleting an attribute is guarded by backup mode; the id and repository are logged
            // before the check.
            OnInitRepId(repId, mAttributeHandler);

            mOperationsLog.InfoFormat(
                "Delete attribute ID {0} at repository Id {1}", attributeId, repId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mAttributeHandler.DeleteAttribute(repId, attributeId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// This method returns the attribute values of the given set of objects
        /// </summary>
        public IList GetAttributeRealizationForObjects(RepId repId, IList objIds)
        {
            // Untyped overload: objIds and the result are non-generic lists, read inside one
            // implicit transaction with no backup check.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                IList lAttributes = mAttributeHandler.GetAttributeRealizationForObjects(
                    repId, objIds);

                OnSuccess();

                return lAttributes;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
        RepId repId, string attribute, IList<long> objIds)
        {
            // Typed overload limited to one attribute name; it is a read with no backup check.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                IList<AttributeRealizationInfo> lAttributes =
                    mAttributeHandler.GetAttributeRealizationForObjects(
                        repId,
                        attribute,
                        objIds);

                OnSuccess();

                return lAttributes;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList<AttributeRealizationInfo> GetAttributeRealizationForValues(
            RepId repId, string attribute, IList<string> values)
        {
            // Reverse lookup by attribute values instead of object ids; it is a read with no
            // backup check.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                IList<AttributeRealizationInfo> lAttributes =
                    mAttributeHandler.GetAttributeRealizationForValues(
                        repId,
                        attribute,
                        values);

                OnSuccess();

                return lAttributes;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RenameAttribute(RepId repId, long attributeId, string newName)
        {
            // Renaming is a write, so it is guarded by backup mode after the info-level log line.
            OnInitRepId(repId, mAttributeHandler);

            mOperationsLog.InfoFormat("Rename attribute ID {0} to {1} at repository Id {2}",
                attributeId, newName, repId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mAttributeHandler.RenameAttribute(repId, attributeId, newName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method adds a value to a set of objects
        /// </summary>
        public void AddAttributesToObjects(RepId repId, long attributeId, LongArray objectIds, string[] attributeValues)
        {
            // objectIds and attributeValues are forwarded as given; pairing them up and checking
            // their lengths is left to the handler.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mAttributeHandler.AddAttributesToObjects(repId, attributeId, objectIds, attributeValues);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// This method deletes an attribute value from a given object
        /// </summary>
        public void DeleteAttributeFromObject(RepId repId, long objectId, long attributeId)
        {
            // Removes one attribute value from one object; guarded by backup mode.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mAttributeHandler.DeleteAttributeFromObject(repId, objectId, attributeId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>Get the Info of an attribute</summary>
        public AttributeInfo GetAttributeInfo(RepId repId, long attributeId)
        {
            // Read by attribute id with no backup check.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                AttributeInfo info =
                    this.mAttributeHandler.GetAttributeInfo(repId, attributeId);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>Get the Info of an attribute by Name</summary>
        public AttributeInfo GetAttributeInfoByName(RepId repId, string attributeName)
        {
            // Read by attribute name with no backup check.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                AttributeInfo info =
                    mAttributeHandler.GetAttributeInfoByName(repId, attributeName);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList GetValuesForAttribute(RepId repId, string attributeName)
        {
            // Lists the values used for an attribute; it is a read with no backup check.
            OnInitRepId(repId, mAttributeHandler);

            try
            {
                IList result = this.mAttributeHandler.GetValuesForAttribute(repId, attributeName);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     BranchHandler
        /////////////////////////////

        /// <summary>
        /// Creates a branch within a repository.
        /// </summary>
        public BranchInfo CreateBranch(BranchInfo info)
        {
            // The repository comes from info.RepId, so a null info throws before initialization.
            // The name is logged before the backup check, so refused creations are still visible.
            OnInitRepId(info.RepId, mBranchHandler);

            mOperationsLog.InfoFormat(
                  "Create branch {0} at repository ID {1}",  info.Name, info.RepId);

            try
            {
                if (IsBackupInProgress(info.RepId, mGetOrganizationId))
                    throw BuilBackupInProgressError(info.RepId, mRepHandler);

                BranchInfo createdBranchInfo = mBranchHandler.CreateBranch(info);

                OnSuccess();

                return createdBranchInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Creates a branch within a repository.
        /// </summary>
        public BranchInfo CreateBranch(BranchInfo info, ulong utcTimeTicks)
        {
            // Same as CreateBranch, but with an explicit creation time in UTC ticks passed to the
            // handler.
            OnInitRepId(info.RepId, mBranchHandler);

            mOperationsLog.InfoFormat(
                "Create branch {0} at repository ID {1}", info.Name, info.RepId);

            try
            {
                if (IsBackupInProgress(info.RepId, mGetOrganizationId))
                    throw BuilBackupInProgressError(info.RepId, mRepHandler);

                var createdBranchInfo = mBranchHandler.CreateBranch(info, utcTimeTicks);

                OnSuccess();

                return createdBranchInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// check if branch exists for a specified repository
        /// </summary>
        public bool CheckBranchExists(BranchInfo info)
        {
            // Existence check with no backup check; it is logged at info level with name and
            // repository.
            OnInitRepId(info.RepId, mBranchHandler);

            mOperationsLog.InfoFormat("Check if branch {0} at repository ID {1} exists",
                info.Name, info.RepId);

            try
            {
                bool exists = mBranchHandler.CheckBranchExists(info);

                OnSuccess();

                return exists;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes a branch, deletes all the info about changesets of that branch
        /// </summary>
        public void DeleteBranch(RepId repId, long branchId)
        {
            // Deleting a branch is guarded by backup mode; what the deletion removes is decided by
            // the handler.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Delete branch ID {0} at repository ID {1}",
                branchId, repId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mBranchHandler.DeleteBranch(repId, branchId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RenameBranch(RepId repId, long branchId, string newName)
        {
            // Same backup check as DeleteBranch, run before the rename.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Rename branch ID {0} to {1} at repository ID {1}",
                branchId, newName, repId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mBranchHandler.RenameBranch(repId, branchId, newName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method returns the BranchInfo for a given branch GUID
        /// </summary>
        public BranchInfo GetBranchInfo(RepId repId, Guid brGuid)
        {
            // Lookup by branch GUID, logged at info level; it is a read with no backup check.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Get info for branch {0} at repository ID {1}",
                brGuid, repId);

            try
            {
                BranchInfo info = this.mBranchHandler.GetBranchInfo(repId, brGuid);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public BranchInfo GetBranchInfo(RepId repId, long branchId)
        {
            // Lookup by numeric id, the other way of naming the branch that the GUID overload
            // takes.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Get info for branch {0} at repository ID {1}",
                branchId, repId);

            try
            {
                BranchInfo info = this.mBranchHandler.GetBranchInfo(repId, branchId);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public List<BranchInfo> GetBranchInfos(RepId repId, List<long> branchIds)
        {
            // Batch lookup inside one implicit transaction; the log line gives only the
            // repository, not the ids.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Get info for a list of branches at repository ID {0}",
                repId);

            try
            {
                var infos = this.mBranchHandler.GetBranchInfos(repId, branchIds);

                OnSuccess();

                return infos;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method returns the BranchInfo for a given branch Name
        /// </summary>
        public BranchInfo GetBranchInfoByName(RepId repId, string branchName)
        {
            // Lookup by name with no backup check.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Get info for branch {0} at repository ID {1}",
                branchName, repId);

            try
            {
                BranchInfo info = this.mBranchHandler.GetBranchInfoByName(
                    repId, branchName);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>get all the branches info from repository</summary>
        public BranchInfo[] GetBranchList(RepId repId)
        {
            // Lists every branch of the repository, logged at info level; there is no backup
            // check.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Get branch list for repository {0}", repId);

            try
            {
                BranchInfo[] brs = this.mBranchHandler.GetBranchList(repId);

                OnSuccess();

                return brs;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public MergeLink[] GetBranchHistory(RepId repId, long branchId)
        {
            // Returns the branch's merge links; it is a read with no backup check.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("GetMergeLinks br {0} at repository {1}", branchId, repId);

            try
            {
                MergeLink[] links = this.mBranchHandler.GetBranchHistory(repId, branchId);
                OnSuccess();
                return links;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public BranchInfo GetMainBranch(RepId repId)
        {
            // Main branch lookup with no backup check.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Get main branch info for repository {0}", repId);

            try
            {

              BranchInfo info = this.mBranchHandler.GetMainBranch(repId);
                OnSuccess();
                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void UpdateBranchHead(RepId repId, long branchId, long changesetId)
        {
            // Moves the branch head to changesetId; it is logged as a base update and guarded by
            // backup mode.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Update base changeset on repository {0} for branch {1}. New base: {2}",
                   repId, branchId, changesetId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mBranchHandler.UpdateBranchHead(repId, branchId, changesetId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Indicates if a branch has changesets or not
        /// </summary>
        public bool IsBranchEmpty(RepId repId, long branchId)
        {
            // Emptiness check with no backup check.
            OnInitRepId(repId, mBranchHandler);

            mOperationsLog.InfoFormat("Querying if branch empty on repository {0} for branch {1}",
                repId, branchId);

            try
            {
                bool isEmpty = this.mBranchHandler.IsBranchEmpty(repId, branchId);

                OnSuccess();

                return isEmpty;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     MarkerHandler
        /////////////////////////////

        /// <summary>
        /// this method creates a marker(label) within a repository
        /// </summary>
        public MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo)
        {
            // As with attributes, the log prints mkInfo.RepId while the check and the handler use
            // repId.
            OnInitRepId(repId, mMarkerHandler);

            mOperationsLog.InfoFormat(
                "Create label {0} at repository Id {1}", mkInfo.Name, mkInfo.RepId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                MarkerInfo mkCreated = mMarkerHandler.CreateMarker(repId, mkInfo);

                OnSuccess();

                return mkCreated;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo, ulong utcTimeTicks)
        {
            // Same as CreateMarker, but with an explicit creation time in UTC ticks.
            OnInitRepId(repId, mMarkerHandler);

            mOperationsLog.InfoFormat(
                "Create label {0} at repository Id {1}", mkInfo.Name, mkInfo.RepId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                MarkerInfo mkCreated = mMarkerHandler.CreateMarker(repId, mkInfo, utcTimeTicks);

                OnSuccess();

                return mkCreated;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// check if a marker(label) with the same name exists in the repository
        /// </summary>
        public bool CheckMarkerExists(RepId repId, MarkerInfo mkInfo)
        {
            // Existence check by the marker's name; it is a read with no backup check.
            OnInitRepId(repId, mMarkerHandler);

            mOperationsLog.InfoFormat("Check label {0} at repository Id {1}", mkInfo.Name, mkInfo.RepId);

            try
            {
                bool exists = mMarkerHandler.CheckMarkerExists(repId, mkInfo);

                OnSuccess();

                return exists;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method deletes an marker(label) within a repository
        /// </summary>
        public void DeleteMarker(RepId repId, long markerId)
        {
            // Deleting a label is guarded by backup mode; it is logged before the check.
            OnInitRepId(repId, mMarkerHandler);

            mOperationsLog.InfoFormat("Delete label ID {0} at repository Id {1}", markerId, repId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mMarkerHandler.DeleteMarker(repId, markerId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RenameMarker(RepId repId, long markerId, string newName)
        {
            // Renaming a label is guarded by backup mode.
            OnInitRepId(repId, mMarkerHandler);

            mOperationsLog.InfoFormat("Rename label ID {0} to {1} at repository Id {2}",
                markerId, newName, repId);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mMarkerHandler.RenameMarker(repId, markerId, newName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method associates a changeset with a label
        /// </summary>
        public void MarkChangeset(RepId repId, long markerId, long csetId)
        {
            // Attaching a label to a changeset is a write, so it is guarded by backup mode.
            OnInitRepId(repId, mMarkerHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mMarkerHandler.MarkChangeset(repId, markerId, csetId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method returns the MarkerInfo associated to an specific
        /// repository
        /// </summary>
        public MarkerInfo GetMarkerInfo(RepId repId, long markerId)
        {
            // Read by label id with no backup check.
            OnInitRepId(repId, mMarkerHandler);

            try
            {
                MarkerInfo info = this.mMarkerHandler.GetMarkerInfo(repId, markerId);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method returns the MarkerInfo associated to an specific
        /// repository and name
        /// </summary>
        public MarkerInfo GetMarkerInfoByName(RepId repId, string markerName)
        {
            // Read by label name with no backup check.
            OnInitRepId(repId, mMarkerHandler);

            try
            {
                MarkerInfo info =
                    this.mMarkerHandler.GetMarkerInfoByName(repId, markerName);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>this method returns all the markers</summary>
        public MarkerInfo[] GetMarkerList(RepId repId)
        {
            // Lists every label, logged at info level; there is no backup check.
            OnInitRepId(repId, mMarkerHandler);

            mOperationsLog.InfoFormat("Get label list for repository Id {0}", repId);

            try
            {
                MarkerInfo[] mks
                    = this.mMarkerHandler.GetMarkerList(repId);

                OnSuccess();

                return mks;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     LinkHandler
        /////////////////////////////

        public LinkInfo CreateLink(RepId repId, LinkInfo info)
        {
            // Creating a link type is guarded by backup mode; no operations-log line is written
            // for link calls.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                LinkInfo linkInfo = mLinkHandler.CreateLink(repId, info);

                OnSuccess();

                return linkInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void DeleteLink(RepId repId, long linkId)
        {
            // Guarded deletion of a link by id.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mLinkHandler.DeleteLink(repId, linkId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RenameLink(RepId repId, long linkId, string newName)
        {
            // Guarded rename of a link.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mLinkHandler.RenameLink(repId, linkId, newName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method creates a link
        /// </summary>
        public long LinkObjects(RepId repId, string linkName, long srcObjId, long dstObjId)
        {
            // Guarded creation of a link between two objects; the handler's new link id is
            // returned only after the commit.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                long lnkId = mLinkHandler.LinkObjects(
                    repId, linkName, srcObjId, dstObjId);

                OnSuccess();

                return lnkId;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public long LinkObjects(RepId repId, string linkName, long srcObjId, long dstObjId, ulong utcTimeTicks)
        {
            // Same as LinkObjects, but with an explicit time in UTC ticks.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                long lnkId = mLinkHandler.LinkObjects(
                    repId, linkName, srcObjId, dstObjId, utcTimeTicks);

                OnSuccess();

                return lnkId;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method deletes a link
        /// </summary>
        /// <param name="repId">destination repository</param>
        /// <param name="linkName">link to delete, required only to double check</param>
        /// <param name="srcObjId">source object ID (changeset, branch, label ...)</param>
        /// <param name="dstObjId">destination object ID (changeset, branch, label ...)</param>
        public void UnlinkObjects(RepId repId, string linkName, long srcObjId, long dstObjId)
        {
            // Guarded removal of the link between two objects.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mLinkHandler.UnlinkObjects(repId, linkName, srcObjId, dstObjId);
                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method returns the lInkInfo associated to an specific repository and link
        /// </summary>
        public LinkInfo GetLinkInfo(RepId repId, long linkId)
        {
            // Read by link id with no backup check.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                LinkInfo info = this.mLinkHandler.GetLinkInfo(repId, linkId);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method returns the lInkInfo associated to an specific repository and link
        /// </summary>
        public LinkInfo GetLinkInfoByName(RepId repId, string linkName)
        {
            // Read by link name with no backup check.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                LinkInfo info = mLinkHandler.GetLinkInfoByName(repId, linkName);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method checks if a specific repository contains a specific link
        /// </summary>
        public bool LinkExists(RepId repId, string linkName, long srcObjId, long dstObjId)
        {
            // Existence check with no backup check.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                bool exists = mLinkHandler.LinkExists(
                    repId, linkName, srcObjId, dstObjId);

                OnSuccess();

                return exists;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// this method checks if a specific repository contains a specific link between
        /// source and dest objects of specified type through initObject or finalObject interval
        /// </summary>
        public bool ExistsIntervalTo(RepId repId, string lnkName, long initObj, long finalObj, long dstObj)
        {
            // Interval check done entirely by the handler; it is a read with no backup check.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                bool exists = mLinkHandler.ExistsIntervalTo(
                    repId, lnkName, initObj, finalObj, dstObj);

                OnSuccess();

                return exists;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>this method returns all the links</summary>
        public LinkInfo[] GetLinkList(RepId repId)
        {
            // Lists every link with no backup check.
            OnInitRepId(repId, mLinkHandler);

            try
            {
                LinkInfo[] linkInfos = mLinkHandler.GetLinkList(repId);

                OnSuccess();

                return linkInfos;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     SecurityHandler
        /////////////////////////////

        public void SetPermissions(
            ObjectInfo obj,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied)
        {
            // The repository is taken from the secured object itself, so permissions on a
            // RepositoryInfo or on an object inside a repository follow that repository's backup
            // state, and other objects follow the server-wide check.
            RepId repId = GetRepIdForObject(obj);

            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mSecurityHandler.SetPermissions(
                    obj, seid, granted, denied, overrideGranted, overrideDenied);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RemovePermissions(ObjectInfo obj, SEID seid)
        {
            // Same repository derivation and backup check as SetPermissions.
            RepId repId = GetRepIdForObject(obj);

            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mSecurityHandler.RemovePermissions(obj, seid);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void CalculateAcl(
            ObjectInfo obj,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            // ACL evaluation is a read, so it has no backup check; the three out values come
            // straight from the handler.
            OnInitRepId(GetRepIdForObject(obj), mSecurityHandler);

            try
            {
                this.mSecurityHandler.CalculateAcl(
                    obj, out aclInfo, out calculatedPermissions, out bIsOwner);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RemoveInheritance(ObjectInfo obj, bool bCopy)
        {
            // The repository comes from obj, and bCopy goes to the handler unchanged; guarded by
            // backup mode.
            RepId repId = GetRepIdForObject(obj);

            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mSecurityHandler.RemoveInheritance(obj, bCopy);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void AddInheritance(ObjectInfo obj, ObjectInfo parentAclOwnerObj,
            bool bClearPermissions)
        {
            // Only obj decides the repository for initialization and the backup check;
            // parentAclOwnerObj goes to the handler but plays no part in the check.
            RepId repId = GetRepIdForObject(obj);

            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mSecurityHandler.AddInheritance(obj, parentAclOwnerObj,
                    bClearPermissions);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void ReplaceInheritance(ObjectInfo obj, ObjectInfo src, ObjectInfo dst)
        {
            // Same rule as AddInheritance: obj alone decides the repository, and src and dst are
            // only forwarded.
            RepId repId = GetRepIdForObject(obj);

            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                this.mSecurityHandler.ReplaceInheritance(obj, src, dst);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public long SetOwner(ObjectInfo obj, SEID owner)
        {
            // Guarded owner change; the ACL id from the handler is returned after the commit.
            RepId repId = GetRepIdForObject(obj);

            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                long lAclId = this.mSecurityHandler.SetOwner(obj, owner);

                OnSuccess();

                return lAclId;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SEID GetOwner(ObjectInfo obj)
        {
            // Read of the owner with no backup check; the repository still comes from obj for the
            // call log.
            OnInitRepId(GetRepIdForObject(obj), mSecurityHandler);

            try
            {
                SEID owner = this.mSecurityHandler.GetOwner(obj);

                OnSuccess();

                return owner;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public bool CheckPermission(ObjectInfo obj, SEID seid, Permissions permissions)
        {
            // Read with no backup check; the repository is derived from obj only for the call log.
            OnInitRepId(GetRepIdForObject(obj), mSecurityHandler);

            try
            {
                bool bHasPermission = mSecurityHandler.CheckPermission(
                    obj, seid, permissions);

                OnSuccess();

                return bHasPermission;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public bool CheckPermission(object sot, SEID seid, Permissions permissions)
        {
            // The target is an untyped object, so no repository can be derived and OnInit logs
            // none.
            OnInit(mSecurityHandler);

            try
            {
                bool bCheck =
                    this.mSecurityHandler.CheckPermission(sot, seid, permissions);

                OnSuccess();

                return bCheck;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SecurityMember[] GetUsers(string pattern)
        {
            // Server-wide user search by pattern with no repository scope.
            OnInit(mSecurityHandler);

            try
            {
                var result = this.mSecurityHandler.GetUsers(pattern);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SecurityMember[] GetGroups(string pattern)
        {
            // Server-wide group search by pattern.
            OnInit(mSecurityHandler);

            try
            {
                var result = this.mSecurityHandler.GetGroups(pattern);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            // Combined user and group search by pattern.
            OnInit(mSecurityHandler);

            try
            {
                var result = this.mSecurityHandler.GetSecurityMembers(pattern);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            // Looks up one member by name; it is server-wide.
            OnInit(mSecurityHandler);

            try
            {
                var result = this.mSecurityHandler.GetSecurityMemberFromName(name);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SEID[] GetActiveUsers()
        {
            // Server-wide read of the active users.
            OnInit(mSecurityHandler);

            try
            {
                var result = mSecurityHandler.GetActiveUsers();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SEID[] GetInactiveUsers()
        {
            // Server-wide read of the inactive users.
            OnInit(mSecurityHandler);

            try
            {
                var result = mSecurityHandler.GetInactiveUsers();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void ActivateUser(SEID seid)
        {
            OnInit(mSecurityHandler);

            try
            {
                // Activating a user is not tied to one repository, so the check looks for a backup
                // anywhere in the organization, and the repository it reports becomes the name in
                // the error.
                RepId backupInProgressRepId;
                if (TryGetBackupInProgress(mGetOrganizationId, out backupInProgressRepId))
                    throw BuilBackupInProgressError(backupInProgressRepId, mRepHandler);

                mSecurityHandler.ActivateUser(seid);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public bool IsAdministrator(SEID seid)
        {
            // Server-wide read with no backup check.
            OnInit(mSecurityHandler);

            try
            {
                bool isAdministrator = mSecurityHandler.IsAdministrator(seid);

                OnSuccess();

                return isAdministrator;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void DeactivateUser(SEID seid)
        {
            OnInit(mSecurityHandler);

            try
            {
                // Same organization-wide backup check as ActivateUser.
                RepId backupInProgressRepId;
                if (TryGetBackupInProgress(mGetOrganizationId, out backupInProgressRepId))
                    throw BuilBackupInProgressError(backupInProgressRepId, mRepHandler);

                this.mSecurityHandler.DeactivateUser(seid);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs outside the envelope: no transaction, no busy check and no exception conversion, so
        /// handler exceptions reach the client unchanged.
        /// </summary>
        public void ChangeUserPassword(string oldPassword, string newPassword)
        {
            SetCallerInfoOnCallLog();

            mSecurityHandler.ChangeUserPassword(oldPassword, newPassword);
        }

        public SEID GetSEID(string user, string password)
        {
            // Authentication entry point with no transaction. Unlike SetCallerInfoOnCallLog it
            // records the SEID returned by the handler rather than the context's user, and only
            // after GetSEID succeeds, so a failed lookup leaves only the organization in the call
            // log.
            var callContext = CmCallContext.Current.Get();
            
            if (callContext == null)
            {
                throw new CmException("CLIENT_CALLCONTEXT_NOTAVAILABLE");
            }
            
            string organization = CmCallContext.Current.GetOrganization();
            CallLog.SetOrganization(organization, GetOrganizationId(organization));

            SEID seid = mSecurityHandler.GetSEID(user, password);
            
            CallLog.SetCurrentUser(seid);
            
            return seid;
        }

        public string GetNameFromSEID(SEID seid)
        {
            // Maps an SEID to a name inside the envelope.
            OnInit(mSecurityHandler);

            try
            {
                var result = this.mSecurityHandler.GetNameFromSEID(seid);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            // Maps a name to an SEID; bIsGroup goes to the handler unchanged.
            OnInit(mSecurityHandler);

            try
            {
                var result = mSecurityHandler.GetSEIDFromName(name, bIsGroup);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public int GetMaxUserNumber()
        {
            // Returns the handler's user limit inside the envelope.
            OnInit(mSecurityHandler);

            try
            {
                int maxNumber = this.mSecurityHandler.GetMaxUserNumber();

                OnSuccess();

                return maxNumber;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SecuredPathInfo CreateSecuredPath(RepId repId, string path, string tag, LongArray brIds)
        {
            // Creating a secured path is guarded by backup mode; path, tag and brIds go to the
            // handler unchanged.
            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                SecuredPathInfo info = mSecurityHandler.CreateSecuredPath(
                    repId, path, tag, brIds);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SecuredPathInfo UpdateSecuredPath(RepId repId, long secPathId, LongArray brIds)
        {
            // Guarded update of an existing secured path's branch list.
            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                SecuredPathInfo info = mSecurityHandler.UpdateSecuredPath(
                    repId, secPathId, brIds);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList<SecuredPathInfo> GetSecuredPaths(
            RepId repId, string path, string tag, LongArray brIds)
        {
            // Filtered read with no backup check.
            OnInitRepId(repId, mSecurityHandler);

            try
            {
                IList<SecuredPathInfo> list =
                    mSecurityHandler.GetSecuredPaths(repId, path, tag, brIds);

                OnSuccess();

                return list;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SecuredPathInfo GetSecuredPath(RepId repId, long secPathId)
        {
            // Read by id with no backup check.
            OnInitRepId(repId, mSecurityHandler);

            try
            {
                SecuredPathInfo info
                    = mSecurityHandler.GetSecuredPath(repId, secPathId);

                OnSuccess();

                return info;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);

                throw ex;
            }
        }

        public IList<SecuredPathInfo> GetAllSecuredPaths(RepId repId)
        {
            // Lists every secured path of the repository.
            OnInitRepId(repId, mSecurityHandler);

            try
            {
                IList<SecuredPathInfo> list
                    = mSecurityHandler.GetAllSecuredPaths(repId);

                OnSuccess();

                return list;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void DeleteSecuredPath(RepId repId, long secPathId)
        {
            // Guarded deletion of a secured path.
            OnInitRepId(repId, mSecurityHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mSecurityHandler.DeleteSecuredPath(repId, secPathId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     ReplicationHandler
        /////////////////////////////

        public Guid StartGetPackage(RepositoryInfo repInfo, Guid branch,
            ReplicationParameters replicationParams)
        {
            // An explicit transaction is opened only when TransactionManager reports the caller's
            // current transaction as implicit; otherwise initialization runs without one. On
            // success only the implicit transaction is committed, so a newly opened explicit
            // transaction stays open after this call returns.
            bool bCreateExplicitTransasction =
                TransactionManager.IsImplicitTransaction(CmCallContext.Current.GetCurrentTransaction());

            if (bCreateExplicitTransasction)
                OnInitWithExplicitTransaction(repInfo.Id, mReplicationHandler);
            else
                OnInitRepId(repInfo.Id, mReplicationHandler);

            try
            {
                Guid trId = this.mReplicationHandler.StartGetPackage(
                    repInfo, branch, replicationParams);

                OnSuccess();

                return trId;
            }
            catch (Exception ex)
            {
                // The explicit rollback is attempted whichever way initialization went, and any
                // failure of that rollback is only logged.
                ex = OnErrorWithExplicitTransaction(ex);

                throw ex;
            }
        }

        public ReplicationStatus GetStatus(Guid tr, ReplicationStatus.RequestSource source)
        {
            // The repository is resolved from the transaction id through the registered resolver,
            // or is RepId.Invalid when none is registered; it is used only for initialization and
            // the call log.
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                ReplicationStatus status
                    = this.mReplicationHandler.GetStatus(tr, source);

                OnSuccess();

                return status;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void Cancel(Guid tr)
        {
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                // Cancelling a transaction that has already finished skips the handler, but the
                // call still commits its implicit transaction and returns normally.
                if (!TransactionManager.Get().IsAlreadyFinishedTransaction(tr))
                    mReplicationHandler.Cancel(tr);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public byte[] GetPackage(Guid tr, int offset, int size)
        {
            // offset and size are 32-bit here, so offsets stop at Int32.MaxValue, 2,147,483,647
            // bytes; GetBigPackage takes a long offset for larger packages.
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                byte[] data = this.mReplicationHandler.GetPackage(tr, offset, size);

                OnSuccess();

                return data;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public byte[] GetBigPackage(Guid tr, long offset, int size)
        {
            // Same as GetPackage with a long offset; size stays an int, so a single chunk is still
            // limited to Int32.MaxValue bytes.
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                byte[] data = this.mReplicationHandler.GetBigPackage(tr, offset, size);

                OnSuccess();

                return data;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void SendPackage(Guid tr, int offset, byte[] data)
        {
            // Upload counterpart of GetPackage with a 32-bit offset; there is no backup check
            // here.
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                this.mReplicationHandler.SendPackage(tr, offset, data);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void SendBigPackage(Guid tr, long offset, byte[] data)
        {
            // Upload counterpart of GetBigPackage with a long offset.
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                this.mReplicationHandler.SendBigPackage(tr, offset, data);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public Guid StartImportPackage(RepId repId)
        {
            // Same explicit-transaction rule as StartGetPackage, plus a backup check on repId.
            bool bCreateExplicitTransasction =
                TransactionManager.IsImplicitTransaction(CmCallContext.Current.GetCurrentTransaction());

            if (bCreateExplicitTransasction)
                OnInitWithExplicitTransaction(repId, mReplicationHandler);
            else
                OnInitRepId(repId, mReplicationHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                Guid trId = mReplicationHandler.StartImportPackage(repId);

                OnSuccess();

                return trId;
            }
            catch (Exception ex)
            {
                ex = OnErrorWithExplicitTransaction(ex);

                throw ex;
            }
        }

        public void ImportPackage(RepId repId, EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable, long timespan)
        {
            // Unlike StartImportPackage, no backup check runs here; the import runs under a plain
            // implicit transaction.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                mReplicationHandler.ImportPackage(repId, translationMode, translationTable, timespan);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public Guid GetObjectGuid(RepId repId, long objId)
        {
            // Maps an object id to its GUID; it is a read with no backup check.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                Guid objGuid = this.mReplicationHandler.GetObjectGuid(repId, objId);

                OnSuccess();

                return objGuid;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public long GetObjectId(RepId repId, Guid objGuid)
        {
            // Reverse mapping from GUID to id.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                long objId = this.mReplicationHandler.GetObjectId(repId, objGuid);

                OnSuccess();

                return objId;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public List<long> GetObjectIdsFromSerializedGuids(RepId repId, SerializedGuids guids)
        {
            // Unwraps guids.Data and delegates, so the envelope runs once inside
            // GetObjectIdsFromGuids; a null guids throws here before any initialization.
            return GetObjectIdsFromGuids(repId, guids.Data);
        }

        public List<long> GetObjectIdsFromGuids(RepId repId, List<Guid> guids)
        {
            // Batch GUID-to-id mapping inside one implicit transaction.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                List<long> list = this.mReplicationHandler.GetObjectIdsFromGuids(repId, guids);

                OnSuccess();

                return list;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ReplicatedBranchChangesets GetChangesetsOnBranch(RepId repId, Guid brId)
        {
            // Lists the changesets of a branch named by GUID.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                ReplicatedBranchChangesets result = this.mReplicationHandler.GetChangesetsOnBranch(repId, brId);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ReplicatedChangesetInfo ResolveChangeset(RepId repId, Guid csId)
        {
            // Resolves a changeset GUID to its replication info.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                ReplicatedChangesetInfo result = this.mReplicationHandler.ResolveChangeset(repId, csId);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            SerializedCredentials srcAuth,
            bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
                // Turns the flag into options: true becomes FetchOptions.FetchAcls and false
                // becomes FetchOptions.None; the options overload does all the initialization.
                return StartFetch(
                    srcRepInfo,
                    srcBranchInfo,
                    dstRepId,
                    srcAuth,
                    bFetchAcLs ? FetchOptions.FetchAcls : FetchOptions.None,
                    translationMode,
                    translationTable);
        }

        public Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            SerializedCredentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // Always opens an explicit transaction, whatever transaction is current, and checks
            // backup mode on dstRepId, the repository the call is initialized with.
            OnInitWithExplicitTransaction(dstRepId, mReplicationHandler);

            try
            {
                if (IsBackupInProgress(dstRepId, mGetOrganizationId))
                    throw BuilBackupInProgressError(dstRepId, mRepHandler);

                Guid trId = this.mReplicationHandler.StartFetch(
                    srcRepInfo, srcBranchInfo, dstRepId, srcAuth, options,
                    translationMode, translationTable);

                OnSuccess();

                return trId;
            }
            catch (Exception ex)
            {
                ex = OnErrorWithExplicitTransaction(ex);

                throw ex;
            }
        }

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
            // Opens an explicit transaction on the source repository, with no backup check; on
            // success only the implicit transaction is committed.
            OnInitWithExplicitTransaction(srcRepId, mReplicationHandler);

            try
            {
                Guid trId = this.mReplicationHandler.StartPush(
                    srcRepId, srcBranchInfo, dstRepInfo, dstAuth, bFetchAcLs,
                    bCheckConflicts, translationMode, translationTable);

                OnSuccess();

                return trId;
            }
            catch (Exception ex)
            {
                ex = OnErrorWithExplicitTransaction(ex);

                throw ex;
            }
        }

        public PendingChangesets GetPendingChangesets(
            RepId srcRepId, Guid srcBranch, RepositoryInfo dstRepInfo,
            SerializedCredentials dstAuth)
        {
            // Read for the source repository with no backup check; the remote side is reached
            // through dstRepInfo and dstAuth.
            OnInitRepId(srcRepId, mReplicationHandler);

            try
            {
                var result = this.mReplicationHandler.GetPendingChangesets(
                    srcRepId, srcBranch, dstRepInfo, dstAuth);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void Finish(Guid tr)
        {
            // Ends the replication transaction through the handler; the repository for the call
            // log comes from the resolver.
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                mReplicationHandler.Finish(tr);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void ReplicationSetObjectData(
            Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            // Writes data for replication transaction tr, but takes the repository from repId
            // instead of from the resolver; there is no backup check here.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                this.mReplicationHandler.ReplicationSetObjectData(
                    tr, repId, data, bCheckDataExists);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList GetReplicationSourcesForObjectsLongArray(
            RepId repId, LongArray objIds)
        {
            // Unwraps objIds.Data and delegates, so the envelope runs once in
            // GetReplicationSourcesForObjects.
            return GetReplicationSourcesForObjects(repId, objIds.Data);
        }

        public IList GetReplicationSourcesForObjects(RepId repId, IList iobjids)
        {
            // Untyped list in and out; it is a read with no backup check.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                IList sources = 
                    this.mReplicationHandler.GetReplicationSourcesForObjects(repId, iobjids);

                OnSuccess();

                return sources;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList GetPushedFileRevisions(Guid tr)
        {
            // Read of the file revisions pushed in transaction tr, with the repository resolved
            // from tr.
            RepId repId = GetRepIdFromTransactionId(tr);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                IList fileRevisions
                    = this.mReplicationHandler.GetPushedFileRevisions(tr);

                OnSuccess();

                return fileRevisions;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public int KeepTransactionAlive()
        {
            // Server-wide call with no repository; the handler's int result is returned after the
            // commit.
            OnInit(mReplicationHandler);

            try
            {
                int result = mReplicationHandler.KeepTransactionAlive();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void RestoreTransactionAlive(int originalTrTimeOut)
        {
            // Server-wide call; originalTrTimeOut goes to the handler unchanged.
            OnInit(mReplicationHandler);

            try
            {
                mReplicationHandler.RestoreTransactionAlive(originalTrTimeOut);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedBranchesHeads GetBranchesHeads(
            RepId repId, BranchesFilter filter)
        {
            // Read of the branch heads filtered by filter, with no backup check.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                SerializedBranchesHeads res =
                    mReplicationHandler.GetBranchesHeads(repId, filter);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedGuids GetExistingCsets(RepId repId, SerializedGuids csGuids)
        {
            // Returns the handler's answer for which of the given changeset GUIDs exist in the
            // repository.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                SerializedGuids res = mReplicationHandler.GetExistingCsets(repId, csGuids);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedBranchesCandidates GetBranchesCandidates(
            RepId repId, SerializedGuids branches, Guid excludedReplicationSource)
        {
            // Read with no backup check; excludedReplicationSource goes to the handler unchanged.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                SerializedBranchesCandidates result
                    = mReplicationHandler.GetBranchesCandidates(
                        repId, branches, excludedReplicationSource);

                OnSuccess();

                return result;
            }
            catch(Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedBranchesCandidates FilterBranchesCandidates(
            RepId repId, SerializedBranchesCandidates branchesCandidates)
        {
            // Filtering step on candidates the caller already holds; no backup check.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                SerializedBranchesCandidates result
                    = mReplicationHandler.FilterBranchesCandidates(repId, branchesCandidates);

                OnSuccess();

                return result;
            }
            catch(Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedSyncNewObjectsInfoResponse GetNewObjectsInfo(
            RepId repId, SerializedSyncNewObjectsInfoRequest request)
        {
            // Request and response are serialized objects passed straight through.
            OnInitRepId(repId, mReplicationHandler);

            try
            {
                SerializedSyncNewObjectsInfoResponse res =
                    mReplicationHandler.GetNewObjectsInfo(repId, request);

                OnSuccess();

                return res;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public SerializedReplicationSyncStatus GetReplicationSyncStatus(
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter)
        {
            // The repository comes from repInfo.Id; the remote repository and credentials go only
            // to the handler.
            OnInitRepId(repInfo.Id, mReplicationHandler);

            try
            {
                SerializedReplicationSyncStatus result =
                    this.mReplicationHandler.GetReplicationSyncStatus(
                        repInfo, remoteRepInfo, remoteAuth, filter);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public PushedFileList GetPushedFiles(Guid trId)
        {
            // Repository resolved from trId, as in the other transaction-based replication calls.
            RepId repId = GetRepIdFromTransactionId(trId);

            OnInitRepId(repId, mReplicationHandler);

            try
            {
                var result = this.mReplicationHandler.GetPushedFiles(trId);

                OnSuccess();

                return result;
            }
            catch(Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void ContactServer(string server)
        {
            // Server-wide call with no repository; server goes to the handler unchanged.
            OnInit(mReplicationHandler);

            try
            {
                this.mReplicationHandler.ContactServer(server);

                OnSuccess();
            }
            catch (Exception ex)
            {
                // Unlike the other wrappers it ignores OnError's return value and rethrows with
                // throw;, so the original exception with its stack trace, not an UNEXPECTED_ERROR
                // wrapper, reaches the caller; logging and rollback still happen.
                OnError(ex);
                throw;
            }
        }

        /////////////////////////////
        //     Info
        /////////////////////////////

        public object GetServerInstanceId()
        {
            // Skips the envelope: caller info goes into the call log and the handler is called
            // directly, with no transaction or busy check.
            SetCallerInfoOnCallLog();

            mOperationsLog.InfoFormat("Retrieving server instance Id");

            return mInfoHandler.GetServerInstanceId();
        }

        public long GetUtcTimestamp()
        {
            // Goes through the full envelope, including an implicit transaction, even though it
            // only reads a timestamp.
            OnInit(mInfoHandler);

            mOperationsLog.InfoFormat("Retrieving server instance Id");

            try
            {
                long timestamp = mInfoHandler.GetUtcTimestamp();

                OnSuccess();

                return timestamp;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void UpdateLicense(byte[] licenseData)
        {
            // The license bytes go to the handler as they are; there is no backup check, and the
            // update commits with the implicit transaction.
            OnInit(mInfoHandler);

            mOperationsLog.InfoFormat("Updating server license");

            try
            {
                this.mInfoHandler.UpdateLicense(licenseData);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public LicenseData GetLicenseData()
        {
            // License read inside the envelope.
            OnInit(mInfoHandler);

            mOperationsLog.InfoFormat("Retrieving server license data");

            try
            {
                LicenseData license = this.mInfoHandler.GetLicenseData();

                OnSuccess();

                return license;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void ConnectToPlasticTube()
        {
            // Connecting the tube goes through the full envelope, so it is refused while the
            // server is busy.
            OnInit(mInfoHandler);

            mOperationsLog.InfoFormat("Connecting to Plastic Tube");

            try
            {
                this.mInfoHandler.ConnectToPlasticTube();

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void DisconnectFromPlasticTube()
        {
            // Mirror of ConnectToPlasticTube for disconnecting.
            OnInit(mInfoHandler);

            mOperationsLog.InfoFormat("Disconnecting from Plastic Tube");

            try
            {
                this.mInfoHandler.DisconnectFromPlasticTube();

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public bool IsConnectedToPlasticTube()
        {
            // Skips the envelope: a status read with no transaction.
            SetCallerInfoOnCallLog();

            return mInfoHandler.IsConnectedToPlasticTube();
        }

        public void SetServerEncryption(
            string server, EnumCompressionType encryption, string password)
        {
            // Skips the envelope; only the server name is logged, and the password goes to the
            // handler without being written to the log.
            SetCallerInfoOnCallLog();

            mOperationsLog.InfoFormat("Setting encryption for server {0}", server);

            mInfoHandler.SetServerEncryption(server, encryption, password);
        }

        public string GetTubeUser()
        {
            // Skips the envelope and only logs at info level.
            SetCallerInfoOnCallLog();

            mOperationsLog.InfoFormat("Retrieving tube user");

            return mInfoHandler.GetTubeUser();
        }

        public PlasticTubeConfiguration GetTubeConfiguration()
        {
            // Skips the envelope, unlike SetTubeConfiguration, which is wrapped.
            SetCallerInfoOnCallLog();

            mOperationsLog.InfoFormat("Retrieving tube configuration");

            return mInfoHandler.GetTubeConfiguration();
        }

        public void SetTubeConfiguration(PlasticTubeConfiguration conf)
        {
            // Writing the tube configuration goes through the full envelope.
            OnInit(mInfoHandler);

            mOperationsLog.InfoFormat("Setting tube configuration");

            try
            {
                this.mInfoHandler.SetTubeConfiguration(conf);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public CloudStorageConfiguration GetCloudStorageConfiguration(RepId repId)
        {
            // Initialization logs no repository even though repId is supplied; the info line sits
            // inside the try, after initialization.
            OnInit(mInfoHandler);

            try
            {
                mOperationsLog.InfoFormat("Retrieving cloud storage configuration for {0}", repId);

                CloudStorageConfiguration conf
                    = this.mInfoHandler.GetCloudStorageConfiguration(repId);

                OnSuccess();

                return conf;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public CloudStorageSasConfiguration GetCloudStorageSasConfiguration(RepId repId, CloudStorageAccessModes accessMode)
        {
            // Logged only at debug level, unlike the info-level storage configuration read;
            // accessMode goes to the handler unchanged.
            OnInit(mInfoHandler);

            try
            {
                mOperationsLog.DebugFormat("Retrieving cloud storage SAS configuration for {0} access {1}", repId, accessMode);

                CloudStorageSasConfiguration conf
                    = this.mInfoHandler.GetCloudStorageSasConfiguration(repId, accessMode);

                OnSuccess();

                return conf;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public string GetCloudRoleUrl()
        {
            // Read inside the full envelope.
            OnInit(mInfoHandler);

            mOperationsLog.InfoFormat("GetCloudRoleUrl");

            try
            {
                var result = this.mInfoHandler.GetCloudRoleUrl();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void InstallServerCertificate(PlasticCertInfo cert, bool addToStore)
        {
            // The certificate and addToStore go to the handler unchanged; no operations-log line
            // is written.
            OnInit(mInfoHandler);

            try
            {
                mInfoHandler.InstallServerCertificate(cert, addToStore);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void NotifyCloudTransferredSize(
          RepId repId,
          ulong dataSizeInBytes,
          ulong transferredSize,
          TransferType type)
        {
            //Note: At this point there're no implicit transaction created yet. If
            //we don't do this we won't be able to cancel an operation in the cloud.
            //The server will be busy processing the notification and not returning
            //and the client will be busy sending the block so it won't be able to
            //send the cancellation until the data has been downloaded

            //This implicit transaction will be closed in the method
            //CmCallContextServerSide.UseForThisThreadServerSide, that is contained
            //in the CmCallContextInterceptor.

            //Because we are cleaning the transaction id the server will register
            //the call and dispatch a new implicit transaction. So we need to
            //keep the original transaction and restore it when done.
            Guid currentTr = CmCallContext.Current.GetCurrentTransaction();

            // The outer finally puts currentTr back even when OnInit or the handler throws, so the
            // caller's transaction id is restored in the call context whatever happens.
            try
            {
                // A transaction that IsImplicitTransaction accepts is kept; only one it rejects is
                // cleared before OnInit.
                if (!TransactionManager.IsImplicitTransaction(currentTr))
                    CmCallContext.Current.CleanCurrentTransaction();

                OnInit(mInfoHandler);

                try
                {
                    mInfoHandler.NotifyCloudTransferredSize(
                        repId, dataSizeInBytes, transferredSize, type);

                    // Commits the implicit transaction opened for this notification; the caller's
                    // id is restored afterwards by the outer finally.
                    OnSuccess();
                }
                catch (Exception ex)
                {
                    ex = OnError(ex);
                    throw ex;
                }
            }
            finally
            {
                CmCallContext.Current.SetCurrentTransaction(currentTr);
            }
        }

        public string ExecuteAdminCommand(string command)
        {
            // The command text goes to the handler without being logged here; the handler's result
            // string is returned after the commit.
            OnInit(mInfoHandler);

            try
            {
                string cmdResult = mInfoHandler.ExecuteAdminCommand(command);

                OnSuccess();

                return cmdResult;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     TriggerHandler
        /////////////////////////////

        public TriggerInfo CreateTrigger(TriggerInfo trigger)
        {
            // Triggers are server-wide, so the backup check uses RepId.Invalid and the error names
            // "repositories".
            OnInit(mTriggerHandler);

            mOperationsLog.InfoFormat("Creating trigger {0} of type {1}",
                trigger.Name, trigger.Type.ToString());

            try
            {
                if (IsBackupInProgress(RepId.Invalid, mGetOrganizationId))
                    throw BuilBackupInProgressError(RepId.Invalid, mRepHandler);

                var triggerInfo = mTriggerHandler.CreateTrigger(trigger);

                OnSuccess();

                return triggerInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void DeleteTrigger(TriggerInfo trigger)
        {
            // Same server-wide check as CreateTrigger; the log line identifies the trigger by id
            // rather than by name.
            OnInit(mTriggerHandler);

            mOperationsLog.InfoFormat("Deleting trigger {0} of type {1}",
                trigger.Id, trigger.Type.ToString());

            try
            {
                if (IsBackupInProgress(RepId.Invalid, mGetOrganizationId))
                    throw BuilBackupInProgressError(RepId.Invalid, mRepHandler);

                mTriggerHandler.DeleteTrigger(trigger);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void UpdateTrigger(TriggerInfo trigger)
        {
            // Same server-wide check, run before the update.
            OnInit(mTriggerHandler);

            mOperationsLog.InfoFormat("Updating trigger {0} of type {1}",
                trigger.Id, trigger.Type.ToString());

            try
            {
                if (IsBackupInProgress(RepId.Invalid, mGetOrganizationId))
                    throw BuilBackupInProgressError(RepId.Invalid, mRepHandler);

                mTriggerHandler.UpdateTrigger(trigger);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public TriggerInfo GetTrigger(
            EnumTriggerType types, EnumTriggerEventType subtype, int position)
        {
            // Read of one trigger by type, event type and position; there is no backup check.
            OnInit(mTriggerHandler);

            try
            {
                TriggerInfo trigger = mTriggerHandler.GetTrigger(
                    types, subtype, position);

                OnSuccess();

                return trigger;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public TriggerInfo[] GetTriggerList(
            EnumTriggerType types, EnumTriggerEventType subtype)
        {
            // Read of the triggers of one type and event type.
            OnInit(mTriggerHandler);

            try
            {
                TriggerInfo[] triggers = mTriggerHandler.GetTriggerList(
                    types, subtype);

                OnSuccess();

                return triggers;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public TriggerInfo[] GetFullTriggerList()
        {
            // Read of every trigger.
            OnInit(mTriggerHandler);

            try
            {
                TriggerInfo[] triggers = mTriggerHandler.GetFullTriggerList();

                OnSuccess();

                return triggers;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void ExecuteAfterTrigger(Guid trId)
        {
            // trId goes to the handler as it is; no repository is resolved from it, unlike the
            // replication calls.
            OnInit(mTriggerHandler);

            try
            {
                mTriggerHandler.ExecuteAfterTrigger(trId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /////////////////////////////
        //     ReviewHandler
        /////////////////////////////

        public ReviewInfo CreateReview(RepId repId, ReviewInfo rwInfo)
        {
            // Creating a review is guarded by backup mode on repId.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                ReviewInfo reviewInfo = mReviewHandler.CreateReview(repId, rwInfo);

                OnSuccess();

                return reviewInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void DeleteReview(RepId repId, long reviewId)
        {
            // Guarded deletion of a review.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mReviewHandler.DeleteReview(repId, reviewId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ReviewInfo EditReview(RepId repId, ReviewInfo editedReview)
        {
            // Guarded edit; the handler's updated ReviewInfo is returned after the commit.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                ReviewInfo reviewInfo = mReviewHandler.EditReview(repId, editedReview);

                OnSuccess();

                return reviewInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ReviewCommentInfo CreateComment(RepId repId, ReviewCommentInfo commentInfo)
        {
            // Guarded creation of a review comment.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                ReviewCommentInfo commentCreated =
                    mReviewHandler.CreateComment(repId, commentInfo);

                OnSuccess();

                return commentCreated;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void DeleteComment(RepId repId, long commentId)
        {
            // Guarded deletion of a comment.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mReviewHandler.DeleteComment(repId, commentId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ReviewCommentInfo EditComment(RepId repId, ReviewCommentInfo editedComment)
        {
            // Guarded edit of a comment.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                ReviewCommentInfo commentEdited =
                    mReviewHandler.EditComment(repId, editedComment);

                OnSuccess();

                return commentEdited;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public ObjectInRepInfo GetObjectFromId(RepId repId, long objId)
        {
            // Read through the review handler with no backup check.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                ObjectInRepInfo objInfo = mReviewHandler.GetObjectFromId(repId, objId);

                OnSuccess();

                return objInfo;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public long CreateCodeReviewComment(
            RepId repId,
            long reviewId,
            string comment,
            CodeReviewCommentType type,
            long revisionId,
            string locationSpec,
            long changesetId)
        {
            // Guarded creation of a code review comment; every argument goes to the handler
            // unchanged and the new id is returned after the commit.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                long commentId = mReviewHandler.CreateCodeReviewComment(
                    repId, reviewId, comment, type, revisionId, locationSpec, changesetId);

                OnSuccess();

                return commentId;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public long CreateCodeReviewCommentReply(
            RepId repId, long parentCommentId, string comment, CodeReviewCommentType type)
        {
            // Guarded reply creation; the id returned is the one produced by the handler for the
            // reply.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                long parentCommentIdCreated = mReviewHandler.CreateCodeReviewCommentReply(
                    repId, parentCommentId, comment, type);

                OnSuccess();

                return parentCommentIdCreated;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void SetCodeReviewCommentAppliedInChangeset(
            RepId repId, long codeReviewCommentId, long changesetId)
        {
            // Guarded link between a comment and the changeset in which it was applied.
            OnInitRepId(repId, mReviewHandler);

            try
            {
                if (IsBackupInProgress(repId, mGetOrganizationId))
                    throw BuilBackupInProgressError(repId, mRepHandler);

                mReviewHandler.SetCodeReviewCommentAppliedInChangeset(
                    repId, codeReviewCommentId, changesetId);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void Lock(LockItem[] locks, string wkName)
        {
            // Server-wide lock call with no repository scope and no backup check.
            OnInit(mLockHandler);

            try
            {
                mLockHandler.Lock(locks, wkName);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void UnLock(LockItem[] locks)
        {
            // Server-wide unlock with no backup check.
            OnInit(mLockHandler);

            try
            {
                mLockHandler.UnLock(locks);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public IList<LockInfo> ListLocks()
        {
            // Server-wide lock listing.
            OnInit(mLockHandler);

            try
            {
                var result = mLockHandler.ListLocks();

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <param name="packetSizeInMBytes">Specify the size of the returned packet in MB</param>
        /// <returns>Returns a binary blob of  <paramref name="packetSizeInMBytes"/></returns>
        public DataPacket NetworkBenchmarkDownload(int packetSizeInMBytes)
        {
            // The benchmark payload comes from the info handler inside a normal implicit
            // transaction, and no repository is logged.
            OnInit(mItemHandler);

            try
            {
                var result = mInfoHandler.NetworkBenchmarkDownload(packetSizeInMBytes);

                OnSuccess();

                return result;
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        public void NetworkBenchmarkUpload(DataPacket dataPacket)
        {
            // Upload side of the benchmark; the packet goes to the info handler.
            OnInit(mItemHandler);

            try
            {
                mInfoHandler.NetworkBenchmarkUpload(dataPacket);

                OnSuccess();
            }
            catch (Exception ex)
            {
                ex = OnError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// The resolver is static, so one resolver serves every interceptor instance, and each
        /// registration replaces it; until one is registered, the transaction-based replication
        /// calls log RepId.Invalid.
        /// </summary>
        public static void RegisterTransactionResolver(TransactionInterceptor.ITransactionIdToRepIdResolver resolver)
        {
            mTransactionResolver = resolver;
        }

        /// <summary>
        /// Falls back to RepId.Invalid when no resolver is registered; any exception from Resolve
        /// leaves before OnInit, so no transaction is opened.
        /// </summary>
        RepId GetRepIdFromTransactionId(Guid trId)
        {
            if (mTransactionResolver == null)
                return RepId.Invalid;

            return mTransactionResolver.Resolve(trId);
        }

        /// <summary>
        /// Minimal call-log setup for calls that skip OnInit: it throws
        /// CLIENT_CALLCONTEXT_NOTAVAILABLE when there is no call context, then records the
        /// context's user and organization. It records no repository, does no busy check and opens
        /// no transaction.
        /// </summary>
        void SetCallerInfoOnCallLog()
        {
            var callContext = CmCallContext.Current.Get();

            if (callContext == null)
            {
                throw new CmException("CLIENT_CALLCONTEXT_NOTAVAILABLE");
            }

            CallLog.SetCurrentUser(
                CmCallContext.Current.GetUser());

            string organization = CmCallContext.Current.GetOrganization();
            CallLog.SetOrganization(organization, GetOrganizationId(organization));
        }

        /// <summary>
        /// Returns 0 both when no organization lookup is configured and when the lookup fails, so
        /// callers cannot tell those two cases apart.
        /// </summary>
        uint GetOrganizationId(string organization)
        {
            uint organizationId;
            if (mGetOrganizationId != null
                    && mGetOrganizationId.TryGetOrganizationId(organization, out organizationId))
                return organizationId;

            return 0;
        }

        /// <summary>
        /// Organization-wide form of the backup check: BackupMode is asked about the organization
        /// as a whole and reports the affected repository through repId.
        /// </summary>
        static bool TryGetBackupInProgress(IGetOrganizationId getOrganizationId, out RepId repId)
        {
            // Organizations.GetOrganizationId is the static helper, not the instance
            // GetOrganizationId(string) above; it receives the shared lookup object rather than an
            // organization name.
            uint organizationId = Organizations.GetOrganizationId(getOrganizationId);
            return BackupMode.TryGetBackupInProgressForOrganization(organizationId, out repId);
        }

        /// <summary>
        /// Backup check for one repository within the caller's organization; RepId.Invalid is
        /// passed through to BackupMode for the server-wide checks.
        /// </summary>
        static bool IsBackupInProgress(RepId repId, IGetOrganizationId getOrganizationId)
        {
            uint organizationId = Organizations.GetOrganizationId(getOrganizationId);
            return BackupMode.IsBackupModeEnabled(organizationId, repId);
        }

        /// <summary>
        /// Builds, but does not throw, the BACKUP_IN_PROGRESS error; callers throw it inside their
        /// try so OnError rolls back. The argument is the database name, followed by "@" and the
        /// current organization when one is set: repository "core" in organization "org1" gives
        /// "core@org1", and a server-wide check with no organization gives "repositories".
        /// </summary>
        static CmException BuilBackupInProgressError(RepId repId, IRepositoryHandler repositoryHandler)
        {
            string backupDatabaseName = GetBackupDatabaseName(repId, repositoryHandler);

            string organization = OrganizationContext.GetCurrentOrganization();

            if (!string.IsNullOrEmpty(organization))
                backupDatabaseName = string.Concat(backupDatabaseName, "@", organization);

            return new CmException("BACKUP_IN_PROGRESS", backupDatabaseName);
        }

        /// <summary>
        /// Best-effort name for an error message: RepId.Invalid maps to the fixed name
        /// "repositories". Otherwise the handler is asked, and a null result or any exception from
        /// the lookup falls back to repId.ToString(), so the lookup alone cannot make building the
        /// error fail.
        /// </summary>
        static string GetBackupDatabaseName(RepId repId, IRepositoryHandler repositoryHandler)
        {
            if (repId.Equals(RepId.Invalid))
                return "repositories";

            if (repositoryHandler == null)
                repId.ToString();

            try
            {
                RepositoryInfo repositoryInfo = repositoryHandler.GetRepositoryInfo(repId);

                return repositoryInfo == null ? repId.ToString() : repositoryInfo.Name;
            }
            catch
            {
                return repId.ToString();
            }
        }

        /// <summary>
        /// Per-instance timers named after the operations they measure, all reporting to the
        /// Performance logger; static fields are initialized before instance initializers run, so
        /// mPerformanceLog is already set here.
        /// </summary>
        ConcurrentTimer mTryCheckInTimer = new ConcurrentTimer("TryCheckIn", mPerformanceLog);
        ConcurrentTimer mSetObjectData = new ConcurrentTimer("SetObjectData", mPerformanceLog);
        ConcurrentTimer mGetObjectDataTimer = new ConcurrentTimer("GetObjectData", mPerformanceLog);

        /// <summary>
        /// Shared by every instance; stays null until RegisterTransactionResolver is called.
        /// </summary>
        static TransactionInterceptor.ITransactionIdToRepIdResolver mTransactionResolver;

        /// <summary>
        /// Receives the info lines of the wrappers and the error and debug lines written by
        /// LogError and SafeRollBackExplicitTransaction.
        /// </summary>
        static readonly ILog mOperationsLog = LogManager.GetLogger("Operations");
        static readonly ILog mPerformanceLog = LogManager.GetLogger("Performance");
        /// <summary>
        /// Resolved once when the type is initialized; it is read by GetOrganizationId,
        /// IsBackupInProgress and TryGetBackupInProgress.
        /// </summary>
        static IGetOrganizationId mGetOrganizationId = Organizations.GetIfConfigured();

        /// <summary>
        /// Maps a replication transaction id to its repository for the call log and OnInit; the
        /// implementation is supplied from outside through RegisterTransactionResolver.
        /// </summary>
        public interface ITransactionIdToRepIdResolver
        {
            RepId Resolve(System.Guid trId);
        }
    }
}
