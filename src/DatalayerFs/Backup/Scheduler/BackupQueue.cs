/*
 * Runs repository backups for batches handed to it, on a background thread that starts in the
 * constructor. Enqueue adds a list of targets, and on each pass the thread takes one list and
 * backs up its targets in parallel. It then waits up to a second before the next pass. For each
 * target it enters backup mode for that repository, runs the backup synchronously and prunes old
 * copies. Only on success does it tell the listener, so the target can leave its schedule. Stop
 * sets the finished flag, cancels running backups through the shared token and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using PlasticPipe.Server;
using DatalayerFs.Backup.Scheduler.Algorithm;
using Codice.LogWrapper;

namespace DatalayerFs.Backup.Scheduler
{
    internal class BackupQueue
    {
        internal BackupQueue(IBackupFinishedListener finishListener)
        {
            mFinishListener = finishListener;

            mThread = new Thread(ThreadProc);
            mThread.Name = "BackupQueue";
            mThread.IsBackground = true;
            mThread.Start();
        }

        /// <summary>
        /// Setting the flag under the lock makes Enqueue drop new batches and ProcessBackup skip
        /// targets not yet started. Cancel reaches backups already running through their token.
        /// Pulse ends the worker's one-second wait early.
        /// </summary>
        internal void Stop()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                mCancellationTokenSource.Cancel();
                Monitor.Pulse(mSyncLock);
            }

            // The join happens outside the lock, because the worker needs mSyncLock to see the
            // flag and exit.
            mThread.Join();
        }

        internal void Enqueue(List<Storage.BackupTarget> backups)
        {
            lock (mSyncLock)
            {
                // After Stop, new batches are discarded without any notice.
                if (mbIsFinished)
                    return;

                mQueue.Enqueue(backups);
            }
        }

        private void ThreadProc(object obj)
        {
            while (true)
            {
                try
                {
                    List<Storage.BackupTarget> backupTargets = null;
                    lock (mSyncLock)
                    {
                        if (mbIsFinished)
                            break;

                        // TryDequeue leaves backupTargets null when the queue is empty, and
                        // ProcessBackups treats that as nothing to do.
                        mQueue.TryDequeue(out backupTargets);
                    }

                    // This runs outside the lock, so Enqueue and Stop are not blocked while
                    // backups run.
                    ProcessBackups(backupTargets);

                    lock (mSyncLock)
                    {
                        if (mbIsFinished)
                            break;

                        // Wait returns true only when pulsed, which here means Stop. A timeout
                        // returns false and the loop polls again, so a new batch waits about 1000
                        // ms at most.
                        if (Monitor.Wait(mSyncLock, (int)TimeSpan.FromSeconds(1).TotalMilliseconds))
                        {
                            mLog.Info("BackupQueue thread finishing");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop continues, so one failing pass does not end
                    // the worker thread.
                    mLog.ErrorFormat("Error processing the backup queue: {0}", ex.Message);
                    mLog.DebugFormat("Stacktrace: {0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);
                }
            }
        }

        private void ProcessBackups(List<Storage.BackupTarget> backupTargets)
        {
            if (backupTargets == null || backupTargets.Count == 0)
                return;

            // Receives the batch size and the machine's processor count; its result caps how many
            // backups run at once below.
            int degreeOfParallelism = DegreeOfParallelism.Get(
                backupTargets.Count,
                Environment.ProcessorCount);

            using (BackupApm.StartWorkloadScope(backupTargets.Count, degreeOfParallelism))
            {
                ParallelOptions parallelOptions = new ParallelOptions()
                {
                    MaxDegreeOfParallelism = degreeOfParallelism
                };

                // Parallel.ForEach blocks until every target in the batch is done, so the next
                // batch is not dequeued before then.
                Parallel.ForEach(backupTargets, parallelOptions, (backupTarget) =>
                    {
                        // Each repository gets its own span, which ProcessBackup fills with ids,
                        // size and any error.
                        using (var scope = BackupApm.StartRepositoryBackupScope())
                        {
                            ProcessBackup(backupTarget, scope.Span);
                        }
                    });
            }
        }

        private void ProcessBackup(Storage.BackupTarget backupTarget, Datadog.Trace.Span telemetrySpan)
        {
            // A target whose org id, rep id and module id are all zero is logged and skipped.
            if (backupTarget.OrgId == 0 &&
                backupTarget.RepId.Id == 0 &&
                backupTarget.RepId.ModuleId == 0)
            {
                mLog.Warn("Skipping backup with empty orgId & repId");
                return;
            }

            // This is checked per target, so after Stop the unstarted targets of the current batch
            // are skipped.
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;
            }

            try
            {
                RepositoryBackup repositoryBackup = new RepositoryBackup();
                // The storage configuration file is parsed again for every target, so edits to it
                // apply from the next backup on.
                FsConf fsConf = FsConfParser.ParseFile(ServerConf.Get().GetFsConfFilePath(), DefaultJetStorageDirectoryPath.Get());
                StorageFilePaths storageFilePaths = new StorageFilePaths(
                    fsConf.BasePath,
                    fsConf.BlobsPath,
                    fsConf.Prefix,
                    fsConf.Suffix);

                RepositoryBackup.IBackupStorage backupStorage = BuildBackupStorage.Build(
                    fsConf,
                    backupTarget.OrgId,
                    backupTarget.RepId);

                string repositoryBaseMetadataPath = storageFilePaths.GetRepositoryBaseMetadataPath(
                    backupTarget.OrgId,
                    backupTarget.RepId);

                // Every exit from the backup, including an exception thrown by Wait, passes
                // through the finally below. So Leave always follows a successful Enter.
                BackupMode.Enter(backupTarget.OrgId, backupTarget.RepId, mBackupModeDataProvider, mGetRunningInstances);
                try
                {
                    // we use .Wait here to ensure all operations are done synchronously inside
                    // the BackupMode lock
                    repositoryBackup.BackupRepositoryAsync(
                        SystemDateTime.GetDateTime(),
                        repositoryBaseMetadataPath,
                        backupStorage,
                        mCancellationTokenSource.Token)
                        .Wait();
                }
                finally
                {
                    BackupMode.Leave(backupTarget.OrgId, backupTarget.RepId);
                }

                RepositoryBackup.Progress progress = repositoryBackup.GetProgress();
                BackupApm.FillTelemetryContext(telemetrySpan, backupTarget, progress);
                // On failure the listener is not called, so the target stays in its schedule file
                // and old copies are left untouched.
                if (progress.Error != null)
                {
                    telemetrySpan.Error = true;
                    telemetrySpan.SetException(progress.Error);
                    mLog.ErrorFormat("Backup for orgId {0} and RepId {1} failed: {2}", 
                        backupTarget.OrgId,
                        backupTarget.RepId,
                        progress.Error.Message);
                    return;
                }

                // Runs only after a successful backup and asks storage to keep at most
                // MAX_BACKUP_COPIES_TO_KEEP copies.
                RepositoryBackup.DeleteOldCopiesAsync(
                    MAX_BACKUP_COPIES_TO_KEEP,
                    backupStorage,
                    mCancellationTokenSource.Token)
                    .Wait();

                // This is called from a parallel worker thread, so several notifications can
                // arrive at the same time.
                mFinishListener.BackupFinished(backupTarget);
            }
            catch (Exception ex)
            {
                // Exceptions, including those raised through Wait, mark the span as errored and
                // are logged. The listener is skipped, so the target stays scheduled.
                telemetrySpan.Error = true;
                telemetrySpan.SetException(ex);
                mLog.ErrorFormat("Error processing backup for orgId {0} and repId{1}: {2}",
                    backupTarget.OrgId, backupTarget.RepId, ex.Message);
                mLog.DebugFormat("Stacktrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        private Thread mThread;
        /// <summary>
        /// One source serves every backup this queue runs; Stop cancels it and it is never reset.
        /// </summary>
        private CancellationTokenSource mCancellationTokenSource = new CancellationTokenSource();
        private Queue<List<Storage.BackupTarget>> mQueue = new Queue<List<Storage.BackupTarget>>();
        private IBackupFinishedListener mFinishListener;
        private bool mbIsFinished;
        /// <summary>
        /// This lock is static, so every BackupQueue instance shares it, along with its Pulse.
        /// </summary>
        private static object mSyncLock = new object();
        private static readonly ILog mLog = LogManager.GetLogger("BackupQueue");

        private const int MAX_BACKUP_COPIES_TO_KEEP = 3;

        /// <summary>
        /// The queue's owner implements this to learn which targets finished successfully.
        /// </summary>
        internal interface IBackupFinishedListener
        {
            void BackupFinished(Storage.BackupTarget target);
        }

        /// <summary>
        /// Supplies BackupMode with the method calls and explicit transactions currently running on
        /// a repository.
        /// </summary>
        private class ActiveCallsDataProviderForBackup : BackupMode.IGetActiveCalls
        {
            List<PlasticMethodCall> BackupMode.IGetActiveCalls.GetRunningMethodCalls(
                uint orgId,
                RepId repId)
            {
                return CallLog.GetRunningMethodCallsForRepository(orgId, repId);
            }

            List<Guid> BackupMode.IGetActiveCalls.GetRunningExplicitTransactions(
                uint orgId,
                RepId repId)
            {
                return TransactionManager.Get().Explicit.
                    GetRunningTransactions(orgId, repId);
            }
        }

        /// <summary>
        /// Reports the number of running instances from ServiceGarage to
        /// WaitForSingleRunningInstance.
        /// </summary>
        private class GetRunningInstances : WaitForSingleRunningInstance.IGetRunningInstances
        {
            int WaitForSingleRunningInstance.IGetRunningInstances.Get()
            {
                return ServiceGarage.Get().GetRunningInstances();
            }
        }

        static BackupMode.IGetActiveCalls mBackupModeDataProvider =
            new ActiveCallsDataProviderForBackup();

        static WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances =
            new GetRunningInstances();
    }
}
