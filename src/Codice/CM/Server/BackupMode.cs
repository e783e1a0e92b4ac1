/*
 * Switches a repository in and out of a backup mode. The mode's state is kept per organization and
 * repository, in memory, or on a multi-instance server in status files under the share folder.
 * Enter first marks the repository as entering while holding a per-organization switch lock. It
 * then waits for running write calls, explicit transactions and other running instances, and only
 * then marks the repository active; if any step fails, the status is removed and the error is
 * rethrown. Leave, Status and the queries read or clear that same state through a lazily built
 * singleton, whose lock and status store the constructor chooses from the server configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.LogWrapper;
using Codice.CM.Common;
using PlasticPipe.Server;

namespace Codice.CM.Server
{
    /// <summary>
    /// All public members are static and go through Get(), so every caller shares one switch lock
    /// and one status store until ResetForTesting replaces them.
    /// </summary>
    public class BackupMode
    {
        /// <summary>
        /// Supplies the calls and transactions Enter waits on; both methods receive the
        /// organization and repository being put into backup mode.
        /// </summary>
        public interface IGetActiveCalls
        {
            List<PlasticMethodCall> GetRunningMethodCalls(uint orgId, RepId repId);
            List<Guid> GetRunningExplicitTransactions(uint orgId, RepId repId);
        }

        private BackupMode()
        {
            // Multi-instance servers keep both the switch lock and the status on the share folder,
            // so the state is not held in this process alone; otherwise both live in memory.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                mSwitchModeLock = LockPerOrganization.BuildForMultiInstance(
                    "backup_switch_mode", ShareFolder.Get());
                mStatus = new MultiInstanceBackupStatusInfo(ShareFolder.Get());
                return;
            }

            mSwitchModeLock = LockPerOrganization.BuildForSingleInstance();
            mStatus = new StandardBackupStatusInfo();
        }

        public static void Enter(
            uint orgId, RepId repId, IGetActiveCalls activeCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            // TickCount is in milliseconds and is used only for the elapsed time in the final
            // debug message.
            int time = Environment.TickCount;

            mLog.DebugFormat("Enabling backup mode for rep_{0}@org_{1}.", repId, orgId);

            bool bIsEntering;
            try
            {
                // Only this step holds the switch lock; the long waits in TryEnter run without it,
                // so other repositories of the organization can switch meanwhile.
                bIsEntering = TrySetEntering(orgId, repId);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error entering backup mode for rep_{0}@org_{1}. Error: {2}{3}{4}",
                    repId, orgId, e.Message, Environment.NewLine, e.StackTrace);
                throw;
            }

            // False means an entering or active status already exists, since IsBackupModeEnabled
            // counts both; a second Enter on the same repository fails here and leaves the
            // existing status alone.
            if (!bIsEntering)
                throw new Exception(
                    string.Format("Backup mode is already enabled for rep_{0}@org_{1}",
                    repId, orgId));

            try
            {
                // From here the entering status is stored, so any failure, including the
                // two-minute timeout, must remove it, or IsBackupModeEnabled would keep returning
                // true for this repository.
                TryEnter(orgId, repId, activeCalls, getRunningInstances);
            }
            catch (Exception e)
            {
                LeaveBackupModeAfterException(orgId, repId, e);
                throw;
            }

            mLog.DebugFormat(
                "Backup mode enabled for rep_{0}@org_{1} in {2} ms.", 
                repId, orgId, Environment.TickCount - time);
        }

        /// <summary>
        /// Does nothing when no status is stored; otherwise removes it, whether the repository was
        /// entering or active, without taking the switch lock.
        /// </summary>
        public static void Leave(uint orgId, RepId repId)
        {
            if (!Get().mStatus.IsBackupModeEnabled(orgId, repId))
                return;

            Get().mStatus.SetBackupModeInactive(orgId, repId);

            mLog.DebugFormat("Readonly mode disabled for rep_{0}@org_{1}", repId, orgId);
        }

        /// <summary>
        /// Returns the stored status text, or the inactive text when nothing is stored.
        /// </summary>
        public static string Status(uint orgId, RepId repId)
        {
            return Get().mStatus.GetStatus(orgId, repId);
        }

        public static bool IsBackupModeEnabled(uint orgId, RepId repId)
        {
            return Get().mStatus.IsBackupModeEnabled(orgId, repId);
        }

        /// <summary>
        /// Yields at most one repository: one found with any status, entering or active, in the
        /// organization.
        /// </summary>
        public static bool TryGetBackupInProgressForOrganization(uint orgId, out RepId repId)
        {
            return Get().mStatus.TryGetBackupInProgressForOrganization(orgId, out repId);
        }

        /// <summary>
        /// Builds a new instance, which drops any in-memory status; on multi-instance servers the
        /// status files on the share folder remain.
        /// </summary>
        public static void ResetForTesting()
        {
            lock (mInstanceLock)
            {
                mInstance = new BackupMode();
            }
        }

        private static void TryEnter(
            uint orgId, RepId repId, IGetActiveCalls activeCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            // The lambdas capture orgId and repId, so the waiters fetch the lists through
            // activeCalls themselves instead of receiving a fixed list.
            var getMethodCalls = new Func<List<PlasticMethodCall>>(
                () => { return activeCalls.GetRunningMethodCalls(orgId, repId); });
            // Write calls are waited for first, then explicit transactions, then other instances;
            // the status becomes active only after all three.
            WaitForWriteMethodsToEnd.Wait(getMethodCalls);

            var getExplicitTransactions = new Func<List<Guid>>(
                () => { return activeCalls.GetRunningExplicitTransactions(orgId, repId); });
            WaitForExplictTransactionsEnd.Wait(getExplicitTransactions);

            // TryWait returning false after two minutes becomes an exception, which Enter turns
            // into removal of the entering status.
            if (!WaitForSingleRunningInstance.TryWait(TimeSpan.FromMinutes(2), getRunningInstances))
                throw new Exception(string.Format("Waiting too much for other instances to finish (rep_{0}@org_{1}).", repId, orgId));

            Get().mStatus.SetBackupModeActive(orgId, repId);
        }

        /// <summary>
        /// Checks and sets under the per-organization switch lock, so two concurrent Enter calls
        /// for the same repository cannot both see no status; finally releases the lock on every
        /// path.
        /// </summary>
        private static bool TrySetEntering(uint orgId, RepId repId)
        {
            Get().mSwitchModeLock.Acquire(orgId);
            try
            {
                if (Get().mStatus.IsBackupModeEnabled(orgId, repId))
                    return false;

                try
                {
                    Get().mStatus.SetEnteringBackupMode(orgId, repId);
                }
                catch
                {
                    // If writing the entering status fails partway, whatever was stored is removed
                    // before rethrowing, so no half-set status stays behind.
                    Get().mStatus.SetBackupModeInactive(orgId, repId);
                    throw;
                }
                return true;
            }
            finally
            {
                Get().mSwitchModeLock.Release(orgId);
            }
        }

        private static void LeaveBackupModeAfterException(uint orgId, RepId repId, Exception e)
        {
            mLog.ErrorFormat(
                "Error entering backup mode for rep_{0}@org_{1}. Error: {2}{3}{4}",
                repId, orgId, e.Message, Environment.NewLine, e.StackTrace);

            Get().mStatus.SetBackupModeInactive(orgId, repId);
        }

        /// <summary>
        /// Creates the singleton on first use under mInstanceLock; the constructor reads the server
        /// configuration at that moment.
        /// </summary>
        private static BackupMode Get()
        {
            lock (mInstanceLock)
            {
                if (mInstance == null)
                    mInstance = new BackupMode();

                return mInstance;
            }
        }

        /// <summary>
        /// Status store contract: any stored status, entering or active, counts as enabled, and
        /// "inactive" means nothing is stored.
        /// </summary>
        private interface IBackupStatusInfo
        {
            bool IsBackupModeEnabled(uint orgId, RepId repId);
            string GetStatus(uint orgId, RepId repId);
            void SetEnteringBackupMode(uint orgId, RepId repId);
            void SetBackupModeActive(uint orgId, RepId repId);
            void SetBackupModeInactive(uint orgId, RepId repId);
            bool TryGetBackupInProgressForOrganization(uint orgId, out RepId repId);
        }

        /// <summary>
        /// Keeps the status text in a dictionary keyed by organization and repository, with one
        /// monitor guarding every call.
        /// </summary>
        private class StandardBackupStatusInfo : IBackupStatusInfo
        {
            bool IBackupStatusInfo.
                IsBackupModeEnabled(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey objId = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    return mCurrentBackups.ContainsKey(objId);
                }
            }

            string IBackupStatusInfo.
                GetStatus(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey objId = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    string status;
                    if (!mCurrentBackups.TryGetValue(objId, out status))
                        return INACTIVE_BACKUP_STATUS;

                    return status;
                }
            }

            void IBackupStatusInfo.
                SetEnteringBackupMode(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey objId = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    mCurrentBackups[objId] = ENTERING_BACKUP_STATUS;
                }
            }

            void IBackupStatusInfo.
                SetBackupModeActive(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey objId = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    mCurrentBackups[objId] = ACTIVE_BACKUP_STATUS;
                }
            }

            void IBackupStatusInfo.
                SetBackupModeInactive(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey objId = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    mCurrentBackups.Remove(objId);
                }
            }

            bool IBackupStatusInfo.TryGetBackupInProgressForOrganization(
                uint orgId, out RepId repId)
            {
                lock (mSyncLock)
                {
                    // Dictionary order is not defined, so when several repositories of one
                    // organization have a status, any of them may be returned.
                    foreach (OrgIdAndRepIdCacheKey objId in mCurrentBackups.Keys)
                    {
                        if (objId.mOrgId != orgId)
                            continue;

                        repId = objId.mRepId;
                        return true;
                    }
                }

                // RepId.Invalid together with false signals that no repository of the organization
                // has a status.
                repId = RepId.Invalid;
                return false;
            }

            private Dictionary<OrgIdAndRepIdCacheKey, string> mCurrentBackups = 
                new Dictionary<OrgIdAndRepIdCacheKey, string>(
                    new OrgIdAndRepIdCacheKeyEqualityComparer());
            private object mSyncLock = new object();
        }

        /// <summary>
        /// Stores each status as a file named backup_status in the repository's data path on the
        /// share folder. The file's existence means enabled, and its first line is the status text.
        /// Every call holds the organization's backup_lock while touching the file.
        /// </summary>
        private class MultiInstanceBackupStatusInfo : IBackupStatusInfo
        {
            internal MultiInstanceBackupStatusInfo(
                ShareFolder shareFolder)
            {
                mShareFolder = shareFolder;
                mSyncLock = LockPerOrganization
                    .BuildForMultiInstance("backup_lock", shareFolder);
            }

            string IBackupStatusInfo.GetStatus(uint orgId, RepId repId)
            {
                string statusPath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    if (!File.Exists(statusPath))
                        return INACTIVE_BACKUP_STATUS;
                    
                    using (var sr = new StreamReader(new FileStream(
                               statusPath, FileMode.Open, FileAccess.Read, STATUS_SHARE)))
                    {
                        // Only the first line is read. BuildStreamWriter opens without truncating,
                        // so writing the shorter active text over the longer entering text leaves
                        // old bytes after the new line break, and ReadLine skips them.
                        return sr.ReadLine();
                    }
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            bool IBackupStatusInfo.IsBackupModeEnabled(uint orgId, RepId repId)
            {
                string statusPath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    return File.Exists(statusPath);
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            void IBackupStatusInfo.SetEnteringBackupMode(uint orgId, RepId repId)
            {
                string statusPath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    using (StreamWriter sw = BuildStreamWriter(statusPath))
                    {
                        sw.WriteLine(ENTERING_BACKUP_STATUS);
                    }
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            void IBackupStatusInfo.SetBackupModeActive(uint orgId, RepId repId)
            {
                string statusPath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    using (StreamWriter sw = BuildStreamWriter(statusPath))
                    {
                        sw.WriteLine(ACTIVE_BACKUP_STATUS);
                    }
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            void IBackupStatusInfo.SetBackupModeInactive(uint orgId, RepId repId)
            {
                string statusPath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    if (!File.Exists(statusPath))
                        return;

                    File.Delete(statusPath);
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            bool IBackupStatusInfo.TryGetBackupInProgressForOrganization(
                uint orgId, out RepId repId)
            {
                mSyncLock.Acquire(orgId);
                try
                {
                    // Finds the first repository of the organization whose data path holds a
                    // status file.
                    return mShareFolder.TryGetFirstRepIdInDataPath(
                        orgId, STATUS_FILE_NAME, out repId);
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            /// <summary>
            /// OpenOrCreate writes from the start of an existing file without truncating it; the
            /// share flags let other handles read, write or delete the file while it is open.
            /// </summary>
            static StreamWriter BuildStreamWriter(string path)
            {
                return new StreamWriter(
                    new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, STATUS_SHARE));
            }

            string GetStatusFilePath(uint orgId, RepId repId)
            {
                return mShareFolder.GetDataPathForRepObject(
                    orgId, repId, STATUS_FILE_NAME);
            }

            const FileShare STATUS_SHARE = FileShare.ReadWrite | FileShare.Delete;
            const string STATUS_FILE_NAME = "backup_status";

            readonly ILockPerOrganization mSyncLock;
            readonly ShareFolder mShareFolder;
        }

        private static object mInstanceLock = new object();
        private static BackupMode mInstance;
        private static readonly ILog mLog = LogManager.GetLogger("BackupMode");

        /// <summary>
        /// Per-organization lock, used only by TrySetEntering so that the check and the entering
        /// status happen as one step.
        /// </summary>
        private readonly ILockPerOrganization mSwitchModeLock;
        private readonly IBackupStatusInfo mStatus;

        /// <summary>
        /// Status returns this text while Enter is still waiting.
        /// </summary>
        private const string ENTERING_BACKUP_STATUS = "Entering backup mode. Waiting for write operations to finish";
        private const string ACTIVE_BACKUP_STATUS = "active";
        private const string INACTIVE_BACKUP_STATUS = "inactive";
    }
}
