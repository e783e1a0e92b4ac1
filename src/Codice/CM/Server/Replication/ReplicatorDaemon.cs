/*
 * Runs replication operations (package fetch, package import, remote fetch and remote push) on
 * thread-pool threads and tracks them by the transaction that queued them. Each Queue method
 * builds an operation, and QueueReplicationOperation registers it in RunningOperations under the
 * caller's current transaction before handing it to ThreadProc with a snapshot of the caller's
 * context and logging data. Later calls carrying the same transaction id query status, stream the
 * fetched package or feed import data. Finish or Cancel ends the work by disposing the operation
 * and committing or rolling back the transaction, unless the operation is a subtransaction.
 * Resolve maps a transaction to its repository, first from explicitly registered ids and then from
 * the running operation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe.Server;

namespace Codice.CM.Server.Replication
{
    public class ReplicatorDaemon :
        TransactionInterceptor.ITransactionIdToRepIdResolver
    {
        /// <summary>
        /// Creates the shared instance lazily on the first call; SetInterLockTestReplicatorDaemon
        /// can replace it.
        /// </summary>
        public static ReplicatorDaemon Get()
        {
            if (mInstance == null)
                mInstance = new ReplicatorDaemon();
            return mInstance;
        }

        /// <summary>
        /// Snapshot handed out for triggers: the operation's basic info plus its runtime type.
        /// </summary>
        public class OpInfoForTrigger
        {
            public ReplicationOperationBasicInfo BasicInfo;
            public Type Type;
        }

        /// <summary>
        /// Returns null when no operation is found for the transaction or its Operation is null.
        /// </summary>
        public OpInfoForTrigger GetOperationInformationForTrigger(Guid trId)
        {
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(trId);
            if (opInfo == null)
                return null;

            if (opInfo.Operation == null)
                return null;

            OpInfoForTrigger result = new OpInfoForTrigger();
            result.BasicInfo = opInfo.Operation.GetReplicationOperationInfo();
            result.Type = opInfo.Operation.GetType();
            return result;
        }

        /// <summary>
        /// Ids registered through RegisterTransatedRepId take precedence. Otherwise the repository
        /// comes from the running operation, and RepId.Invalid means neither source knows the
        /// transaction.
        /// </summary>
        public RepId Resolve(Guid trId)
        {
            RepId repId = mTransatedRepIds.Get(trId);
            if (!repId.Equals(RepId.Invalid))
                return repId;

            RunningOperations.OperationInfo opInfo = mRunningOps.Get(trId);

            if (opInfo == null)
                return RepId.Invalid;

            if (opInfo.Operation == null)
                return RepId.Invalid;

            return opInfo.Operation.GetOperationRepId();
        }

        public static void SetInterLockTestReplicatorDaemon(ReplicatorDaemon replicatorDaemon)
        {
            mInstance = replicatorDaemon;
        }

        /// <summary>
        /// Reflects only the most recent GetPackage call made on the calling thread.
        /// </summary>
        public bool PackageIsLastSegment { get { return mbPackageIsLastSegment; } }

        /// <summary>
        /// Compares exact runtime types, so an operation whose type is a subclass of t does not
        /// count as queued.
        /// </summary>
        public bool OperationAlreadyQueued(Guid trId, Type t)
        {
            return mRunningOps.OperationAlreadyQueued(trId, t);
        }

        internal void QueueGetPackage(
            RepositoryInfo repInfo, long brId, ReplicationParameters replicationParams)
        {
            FetchPackageOperation fpo = new FetchPackageOperation(repInfo, brId, replicationParams);
            QueueReplicationOperation(fpo);
        }

        internal void QueueImportPackage(
            RepId repId, Guid trId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable, TimeSpan timespan)
        {
            string packageFile = ServerPackageIO.GetPackageFile(trId, true);

            ImportPackageOperation impo = GetImportPackageOperation(
                repId, packageFile, translationMode, translationTable, timespan);

            QueueReplicationOperation(impo);
        }

        internal void QueueRemoteFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranch,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            RemoteFetchOperation remoteOperation = GetRemoteFetchOperation(
                srcRepInfo, srcBranch, dstRepId, srcAuth,
                options, translationMode, translationTable);

            QueueReplicationOperation(remoteOperation);
        }

        internal void QueueRemotePush(
            RepId srcRepId, BranchInfo srcBrInfo,
            RepositoryInfo dstRepInfo, Credentials dstAuth,
            bool bFetchACLs, bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            // The push operation keeps the caller's current transaction, read here on the calling
            // thread before the work moves to the pool.
            RemotePushOperation rpo = new RemotePushOperation(
                srcRepId, srcBrInfo,
                dstRepInfo, dstAuth, bFetchACLs, bCheckConflicts,
                translationMode, translationTable,
                CmCallContext.Current.GetCurrentTransaction());

            QueueReplicationOperation(rpo);
        }

        internal ReplicationStatus GetStatus(Guid tr, ReplicationStatus.RequestSource source)
        {
            // A missing operation is reported as OperationAbandoned, so in that case callers get a
            // status object instead of null.
            ReplicationOperation op = mRunningOps.GetOperationForStatus(tr, source);

            if (op == null)
            {
                ReplicationStatus result = new ReplicationStatus();
                result.Status = EnumReplicationStatus.OperationAbandoned;
                return result;
            }

            return op.GetStatus();
        }

        /// <summary>
        /// Returns null when nothing is registered, and an empty list when the registered operation
        /// is not an import.
        /// </summary>
        internal IList GetPushedFileRevisions(Guid tr)
        {
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr);

            if (opInfo == null || opInfo.Operation == null)
            {
                mLog.Error("Operation not found for the specified transaction");
                return null;
            }

            if (!(opInfo.Operation is ImportPackageOperation ipo))
            {
                mLog.Error("It could not retrieve the pushed file revisions");
                return new ArrayList();
            }

            return ipo.GetPushedFileRevisions();
        }

        internal void Cancel(Guid tr)
        {
            // The repository mapping is dropped first, so from here on Resolve falls back to the
            // operation or returns RepId.Invalid.
            mTransatedRepIds.Remove(tr);

            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr);

            if (opInfo == null || opInfo.Operation == null)
            {
                // Even with no operation registered, the transaction is still rolled back unless
                // the manager already finished it.
                CancelTransaction(tr);
                return;
            }

            // Unregistered before Cancel, so lookups under the lock no longer find an operation
            // that is being torn down.
            mRunningOps.Remove(tr, opInfo);

            opInfo.Operation.Cancel();
            opInfo.Operation.Dispose();
            opInfo.Operation = null;
            // GetTotalMemory(true) forces a full garbage collection, so the disposed operation's
            // memory is reclaimed now.
            GC.GetTotalMemory(true);

            // A subtransaction was queued under a transaction that already had an operation, so
            // cancelling it leaves that transaction untouched.
            if (opInfo.IsSubtransaction)
                return;

            CancelTransaction(tr);
        }

        /// <summary>
        /// Returns null with no side effects when the operation is missing, is not a fetch, or has
        /// not reached FetchingFinished. Callers repeat with growing offsets, and a null package
        /// from the operation ends the stream.
        /// </summary>
        internal byte[] GetPackage(Guid tr, long offset, int size)
        {
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr);
            if (opInfo == null || opInfo.Operation == null)
                return null;

            if (!(opInfo.Operation is FetchPackageOperation fpo))
                return null;

            if (fpo.GetStatus().Status != EnumReplicationStatus.FetchingFinished)
                return null;

            mLog.DebugFormat(
                "Retrieving package {0}, offset {1}, size {2}", tr.ToString(), offset, size);

            byte[] package = fpo.GetPackage(offset, size);
            // The thread-static flag is set right after the read, so a PackageIsLastSegment call
            // on the same thread sees this segment's value.
            mbPackageIsLastSegment = fpo.IsLastSegment;

            // A null package means nothing is left to send. The operation is then removed and
            // disposed, and the transaction is committed unless this is a subtransaction.
            if (package != null)
                return package;

            mRunningOps.Remove(tr, opInfo);
            opInfo.Operation.Dispose();
            opInfo.Operation = null; // make sure not to use it any more
            GC.GetTotalMemory(true);
            if (opInfo.IsSubtransaction)
                return null;

            TransactionManager.Get().Explicit.Commit(tr);
            return null;
        }

        /// <summary>
        /// Ends any registered operation, whatever its type or status, the same way GetPackage does
        /// after its last segment.
        /// </summary>
        internal void Finish(Guid tr)
        {
            mTransatedRepIds.Remove(tr);

            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr);
            if (opInfo == null || opInfo.Operation == null)
                return;

            mRunningOps.Remove(tr, opInfo);
            opInfo.Operation.Dispose();
            opInfo.Operation = null; // make sure not to use it any more
            GC.GetTotalMemory(true);
            if (opInfo.IsSubtransaction)
                return;

            TransactionManager.Get().Explicit.Commit(tr);
        }

        internal void SetData(Guid tr, RepId repId, DataPacket packet, bool bCheckDataExists)
        {
            // Data is dropped silently unless the transaction's operation is an import in
            // PushingFinished status.
            ImportPackageOperation ipo = GetValidWriteOp(tr);

            if (ipo == null)
                return;

            ipo.SetData(repId, packet, bCheckDataExists);
        }

        internal IList<PushedFile> GetPushedFiles(Guid trId)
        {
            // Unlike GetPushedFileRevisions, this returns null both when nothing is registered and
            // when the operation is not an import.
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(trId);

            if (opInfo == null || opInfo.Operation == null)
            {
                mLog.ErrorFormat("It could not retrieve the pushed files");
                return null;
            }

            if (!(opInfo.Operation is ImportPackageOperation ipo))
            {
                mLog.ErrorFormat("It could not retrieve the pushed files");
                return null;
            }

            return ipo.GetPushedFiles();
        }

        internal void RegisterTransatedRepId(RepId repId, Guid trId)
        {
            // TransactedRepIds.Set uses Dictionary.Add, so registering the same transaction again
            // before Finish or Cancel removes it throws ArgumentException.
            mTransatedRepIds.Set(repId, trId);
        }

        /// <summary>
        /// The Queue methods call these protected virtual factories instead of the constructors, so
        /// a subclass can supply its own operations.
        /// </summary>
        protected virtual ImportPackageOperation GetImportPackageOperation(
            RepId repId, string packageFile,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            TimeSpan timespan)
        {
            return new ImportPackageOperation(
                repId, packageFile, translationMode, translationTable, timespan);
        }

        protected virtual RemoteFetchOperation GetRemoteFetchOperation(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranch,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            return new RemoteFetchOperation(
                srcRepInfo,
                srcBranch,
                dstRepId,
                srcAuth,
                options,
                translationMode,
                translationTable,
                CmCallContext.Current.GetCurrentTransaction());
        }

        /// <summary>
        /// Protected, so instances come only from Get or from a subclass.
        /// </summary>
        protected ReplicatorDaemon()
        {
            mRunningOps = new RunningOperations();
            mTransatedRepIds = new TransactedRepIds();
        }

        void QueueReplicationOperation(ReplicationOperation op)
        {
            // The clone gives the pooled thread its own copy of the call context, which ThreadProc
            // binds before executing.
            op.InitOperationCallContext(CmCallContext.Current.Clone());

            // Registration happens before the work item is queued, so the operation can be found
            // by its transaction id before ThreadProc runs.
            mRunningOps.Add(CmCallContext.Current.GetCurrentTransaction(), op);
            // QueueOpParams is built here on the caller's thread, because its constructor reads
            // the caller's call log and context.
            ThreadPool.QueueUserWorkItem(
                new WaitCallback(ThreadProc), new QueueOpParams(op));
        }

        /// <summary>
        /// Runs on a thread-pool thread: it rebuilds logging from QueueOpParams, binds the
        /// operation's call context and executes it, and the finally block cleans up whatever the
        /// run set up.
        /// </summary>
        void ThreadProc(object param)
        {
            LoggerSetup.InitLogForReplicationDaemonThread();

            QueueOpParams queueParams = (QueueOpParams)param;
            ReplicationOperation op = queueParams.Operation;

            CallLog.StartReplicationMethod(
                op.GetType().Name,
                queueParams.ClientAddress,
                queueParams.ClientVersion,
                queueParams.IsTubeCall,
                queueParams.IsMethodRetry,
                queueParams.IsLocalOnlyServer);
            CallLog.SetCurrentUser(queueParams.User);
            CallLog.SetRepId(op.GetOperationRepId());

            // Organization logging is skipped when the caller had no organization.
            if (!String.IsNullOrEmpty(queueParams.Organization))
                CallLog.SetOrganization(
                    queueParams.Organization,
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), queueParams.Organization));

            // TickCount is in milliseconds; for example, a start of 1000 and an end of 3500 log an
            // elapsed time of 2500.
            int start = System.Environment.TickCount;

            // The same configuration check runs again in finally, so a per-thread datalayer
            // created here is cleaned up there.
            if (ServerConf.Get().IsCloud1() || ServerConf.Get().UseNewDatalayerPerCall())
                Datalayer.CreateAzureDatalayerForThisThread();

            try
            {
                op.GetLocalCallContext().Set();
                op.Execute();
            }
            catch (Exception e)
            {
                // The exception is stored on the operation and not rethrown, so later GetStatus
                // calls can report the failure and the exception does not escape the pool thread.
                op.SetErrorStatus(e);
                mLog.ErrorFormat("Error processing replication operation. {0}. {1}",
                    e.Message, e.StackTrace);
            }
            finally
            {
                CallLog.EndMethod(
                    0, "replicatordaemon", 0, 0, 0, 0, System.Environment.TickCount - start, 0);
                op.GetLocalCallContext().Clean();

                if (ServerConf.Get().IsCloud1() || ServerConf.Get().UseNewDatalayerPerCall())
                    Datalayer.CleanupAzureDatalayerForThisThread();
            }
        }

        void CancelTransaction(Guid tr)
        {
            // Rollback is skipped for transactions the manager reports as already finished.
            if (TransactionManager.Get().IsAlreadyFinishedTransaction(tr))
                return;

            TransactionManager.Get().Explicit.Rollback(tr);
        }

        /// <summary>
        /// Returns the import operation only once it reports PushingFinished; in every other case
        /// it returns null.
        /// </summary>
        ImportPackageOperation GetValidWriteOp(Guid tr)
        {
            RunningOperations.OperationInfo opInfo = mRunningOps.Get(tr);

            if (opInfo == null || opInfo.Operation == null)
                return null;

            if (!(opInfo.Operation is ImportPackageOperation ipo))
                return null;

            if (ipo.GetStatus().Status != EnumReplicationStatus.PushingFinished)
                return null;

            return opInfo.Operation as ImportPackageOperation;
        }

        /// <summary>
        /// Values captured on the queuing thread and replayed by ThreadProc on the pool thread.
        /// </summary>
        class QueueOpParams
        {
            internal string ClientAddress;
            internal short ClientVersion;
            internal string Organization;
            internal SEID User;
            internal bool IsTubeCall;
            internal bool IsMethodRetry;
            internal bool IsLocalOnlyServer;
            internal ReplicationOperation Operation;

            internal QueueOpParams(ReplicationOperation operation)
            {
                Operation = operation;
                ClientAddress = CallLog.GetClientAddress();
                ClientVersion = CmCallContext.Current.GetFullVersion();
                User = CallLog.GetCurrentUser();
                Organization = CmCallContext.Current.GetOrganization();
                IsTubeCall = CallLog.IsTubeCall();
                IsMethodRetry = CallLog.IsMethodRetry();
                IsLocalOnlyServer = CallLog.IsLocalOnlyServer();
            }
        }

        /// <summary>
        /// Under one lock, it holds at most one main operation and one subtransaction operation per
        /// transaction id.
        /// </summary>
        class RunningOperations
        {
            /// <summary>
            /// MachineName records the caller that queued the subtransaction; Get and
            /// GetOperationForStatus hand it out only to callers from that machine.
            /// </summary>
            class SubtransactionInfo
            {
                internal ReplicationOperation Operation;
                internal string MachineName;
            }

            internal class OperationInfo
            {
                internal bool IsSubtransaction;
                internal ReplicationOperation Operation;

                internal static OperationInfo BuildSubtransaction(
                    ReplicationOperation op)
                {
                    OperationInfo result = new OperationInfo();
                    result.IsSubtransaction = true;
                    result.Operation = op;
                    return result;
                }

                internal static OperationInfo Build(ReplicationOperation op)
                {
                    OperationInfo result = new OperationInfo();
                    result.IsSubtransaction = false;
                    result.Operation = op;
                    return result;
                }
            }

            /// <summary>
            /// The first operation under a transaction becomes the main one and a later one becomes
            /// the subtransaction. A third Add for the same id throws ArgumentException from
            /// Dictionary.Add.
            /// </summary>
            internal void Add(Guid trId, ReplicationOperation op)
            {
                lock (mLock)
                {
                    if (ExistTransaction(trId))
                    {
                        AddSubtransactionOperation(trId, op);
                        return;
                    }

                    AddTransactionOperation(trId, op);
                }
            }

            /// <summary>
            /// The info's IsSubtransaction flag chooses the dictionary, so the info must come from
            /// Get for the same id.
            /// </summary>
            internal void Remove(Guid trId, OperationInfo info)
            {
                lock (mLock)
                {
                    if (info.IsSubtransaction)
                    {
                        RemoveSubtransactionOperation(trId);
                        return;
                    }

                    RemoveTransactionOperation(trId);
                }
            }

            /// <summary>
            /// Prefers the subtransaction when the caller's machine matches; otherwise it returns
            /// the main operation, or null when there is none. Each call builds a new
            /// OperationInfo, so setting Operation to null on the result does not change what is
            /// stored.
            /// </summary>
            internal OperationInfo Get(Guid trId)
            {
                lock (mLock)
                {
                    if (ExistSubtransaction(trId))
                    {
                        ReplicationOperation subtransactionOp =
                            GetSubtransactionOperationIfCallerMatches(trId);

                        if (subtransactionOp != null)
                            return OperationInfo.BuildSubtransaction(subtransactionOp);
                    }

                    if (ExistTransaction(trId))
                        return OperationInfo.Build(GetTransactionOperation(trId));
                }
                return null;
            }

            /// <summary>
            /// Server requests always see a matching subtransaction. Other sources see it only
            /// while it is unfinished, after which they get the main operation.
            /// </summary>
            internal ReplicationOperation GetOperationForStatus(
                Guid trId,
                ReplicationStatus.RequestSource source)
            {
                lock (mLock)
                {
                    if (ExistSubtransaction(trId))
                    {
                        ReplicationOperation subtransactionOp =
                            GetSubtransactionOperationIfCallerMatches(trId);

                        if (subtransactionOp != null)
                        {
                            if (source == ReplicationStatus.RequestSource.Server)
                                return subtransactionOp;

                            if (!subtransactionOp.IsFinished())
                                return subtransactionOp;
                        }
                    }

                    if (!ExistTransaction(trId))
                        return null;

                    return GetTransactionOperation(trId);
                }
            }

            /// <summary>
            /// Unlike Get, this ignores the caller's machine name.
            /// </summary>
            internal bool OperationAlreadyQueued(Guid trId, Type t)
            {
                lock (mLock)
                {
                    if (ExistSubtransaction(trId)
                        && GetSubtransactionOperation(trId).GetType() == t)
                        return true;

                    if (ExistTransaction(trId)
                        && GetTransactionOperation(trId).GetType() == t)
                        return true;

                    return false;
                }
            }

            void AddSubtransactionOperation(Guid trId, ReplicationOperation op)
            {
                SubtransactionInfo info = new SubtransactionInfo();
                info.Operation = op;
                info.MachineName = CmCallContext.Current.GetMachineName();
                mSubtransactionOperations.Add(trId, info);
            }

            void AddTransactionOperation(Guid trId, ReplicationOperation op)
            {
                mOperations.Add(trId, op);
            }

            void RemoveSubtransactionOperation(Guid trId)
            {
                mSubtransactionOperations.Remove(trId);
            }

            void RemoveTransactionOperation(Guid trId)
            {
                mOperations.Remove(trId);
            }

            ReplicationOperation GetTransactionOperation(Guid trId)
            {
                return mOperations[trId];
            }

            ReplicationOperation GetSubtransactionOperation(Guid trId)
            {
                return mSubtransactionOperations[trId].Operation;
            }

            /// <summary>
            /// The indexer assumes the key exists; both callers check ExistSubtransaction first
            /// under the same lock.
            /// </summary>
            ReplicationOperation GetSubtransactionOperationIfCallerMatches(Guid trId)
            {
                SubtransactionInfo subtransInfo = mSubtransactionOperations[trId];

                if (subtransInfo.MachineName == CmCallContext.Current.GetMachineName())
                    return subtransInfo.Operation;

                return null;
            }

            bool ExistSubtransaction(Guid trId)
            {
                return mSubtransactionOperations.ContainsKey(trId);
            }

            bool ExistTransaction(Guid trId)
            {
                return mOperations.ContainsKey(trId);
            }

            object mLock = new object();

            Dictionary<Guid, ReplicationOperation> mOperations =
                new Dictionary<Guid, ReplicationOperation>();

            Dictionary<Guid, SubtransactionInfo> mSubtransactionOperations =
                new Dictionary<Guid, SubtransactionInfo>();
        }

        /// <summary>
        /// Explicit transaction-to-repository map that Resolve consults first; each method takes
        /// its own lock.
        /// </summary>
        class TransactedRepIds
        {
            internal RepId Get(Guid trId)
            {
                lock (mLock)
                {
                    RepId repId;
                    if (mCache.TryGetValue(trId, out repId))
                        return repId;
                }
                return RepId.Invalid;
            }

            internal void Set(RepId repId, Guid trId)
            {
                lock (mLock)
                {
                    mCache.Add(trId, repId);
                }
            }

            internal void Remove(Guid trId)
            {
                lock (mLock)
                {
                    mCache.Remove(trId);
                }
            }

            object mLock = new object();

            Dictionary<Guid, RepId> mCache =
                new Dictionary<Guid, RepId>();
        }

        /// <summary>
        /// Per-thread, so GetPackage calls on different threads do not overwrite each other's flag.
        /// </summary>
        [ThreadStatic]
        static bool mbPackageIsLastSegment;

        TransactedRepIds mTransatedRepIds;
        RunningOperations mRunningOps;

        static readonly ILog mLog = LogManager.GetLogger("Replication");

        static ReplicatorDaemon mInstance = null;
    }
}
