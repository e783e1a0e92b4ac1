/*
 * Switches the server between normal and read-only operation and rejects write methods while
 * read-only mode is on. The static constructor picks a store: on a multi-instance server the state
 * lives in a status file guarded by a MultiInstanceLock, otherwise in memory. Enter sets the
 * entering state, which already counts as enabled, then waits for running writes, explicit
 * transactions and the instance check before marking the mode active. Leave clears it. Both run
 * under the switch lock, and CheckIsMethodAllowed reads the same status on each call.
 */
using System;
using System.IO;
using System.Collections.Generic;

using PlasticPipe.Server;
using PlasticPipe.PlasticProtocol.Messages;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class ReadonlyMode
    {
        static ReadonlyMode()
        {
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                mSwitchModeLock = new MultiInstanceLock(
                    ShareFolder.Get().GetServerLockPathForObject("readonly_switch_mode"));
                mStatus = new MultiInstanceReadonlyStatusInfo();
                return;
            }

            mSwitchModeLock = new StandardMemoryLock();
            mStatus = new StandardReadonlyStatusInfo();
        }

        /// <summary>
        /// Throws only when read-only mode is on, including while it is still being entered, and
        /// WriteMethod classes the method as a write.
        /// </summary>
        public static void CheckIsMethodAllowed(string methodName)
        {
            if (!IsReadonlyModeEnabled())
                return;

            if (!WriteMethod.Is(methodName))
                return;

            throw BuildNotAllowedMethodError();
        }

        public static void CheckIsMethodAllowed(PlasticMethods method)
        {
            if (!IsReadonlyModeEnabled())
                return;

            if (!WriteMethod.Is(method))
                return;

            throw BuildNotAllowedMethodError();
        }

        /// <summary>
        /// A call made while the mode is already on or still being entered returns at once without
        /// waiting.
        /// </summary>
        public static void Enter(
            IGetActiveCalls activeCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            mSwitchModeLock.Acquire();

            try
            {
                if (IsReadonlyModeEnabled())
                    return;

                // The entering state is set before waiting, so new write calls are already
                // rejected while the waits below run.
                mStatus.SetEnteringReadonlyMode();

                mLog.DebugFormat(
                    "Enabling readonly mode. Waiting for all write operations to end.");

                // Environment.TickCount counts milliseconds, so the difference logged below is the
                // total wait in ms.
                int startWaitingTimeStamp = Environment.TickCount;

                // The waits run in order: active write calls, then explicit transactions, then the
                // single-running-instance wait with a two-minute limit.
                WaitForWriteMethodsToEnd.Wait(activeCalls.GetRunningMethodCalls);
                WaitForExplictTransactionsEnd.Wait(activeCalls.GetRunningExplicitTransactions);
                WaitForSingleRunningInstance.TryWait(
                    TimeSpan.FromMinutes(2),
                    getRunningInstances);

                mLog.DebugFormat(
                    "Enabling readonly mode. {0} ms waiting for write operations end.",
                    Environment.TickCount - startWaitingTimeStamp);

                mStatus.SetReadonlyModeActive();

                mLog.DebugFormat("Readonly mode enabled.");
            }
            finally
            {
                mSwitchModeLock.Release();
            }
        }

        /// <summary>
        /// Returns without change when the mode is already off; otherwise it clears the mode in the
        /// store.
        /// </summary>
        public static void Leave()
        {
            mSwitchModeLock.Acquire();

            try
            {
                if (!IsReadonlyModeEnabled())
                    return;

                mStatus.SetReadonlyModeInactive();

                mLog.DebugFormat("Readonly mode disabled.");
            }
            finally
            {
                mSwitchModeLock.Release();
            }
        }

        public static string Status()
        {
            return mStatus.GetStatus();
        }

        public static bool IsReadonlyModeEnabled()
        {
            return mStatus.IsReadonlyModeEnabled();
        }

        static Exception BuildNotAllowedMethodError()
        {
            return new Exception("The server is in read-only mode. Only read operations are allowed.");
        }

        static readonly ILock mSwitchModeLock;
        static readonly IReadonlyStatusInfo mStatus;
        static readonly ILog mLog = LogManager.GetLogger("ReadonlyMode");
        const string ENTERING_READONLY_STATUS = "Entering readonly mode. Waiting for write operations to finish";
        const string ACTIVE_READONLY_STATUS = "active";
        const string INACTIVE_READONLY_STATUS = "inactive";

        /// <summary>
        /// In-memory store. The entering and active states both set the flag, so either one enables
        /// read-only checks, and the status text starts as inactive.
        /// </summary>
        class StandardReadonlyStatusInfo : IReadonlyStatusInfo
        {
            bool IReadonlyStatusInfo.IsReadonlyModeEnabled()
            {
                lock (mSyncLock)
                {
                    return mbIsReadonlyMode;
                }
            }

            string IReadonlyStatusInfo.GetStatus()
            {
                lock (mSyncLock)
                {
                    return mStatus;
                }
            }

            void IReadonlyStatusInfo.SetEnteringReadonlyMode()
            {
                lock (mSyncLock)
                {
                    mbIsReadonlyMode = true;
                    mStatus = ENTERING_READONLY_STATUS;
                }
            }

            void IReadonlyStatusInfo.SetReadonlyModeActive()
            {
                lock (mSyncLock)
                {
                    mbIsReadonlyMode = true;
                    mStatus = ACTIVE_READONLY_STATUS;
                }
            }

            void IReadonlyStatusInfo.SetReadonlyModeInactive()
            {
                lock (mSyncLock)
                {
                    mbIsReadonlyMode = false;
                    mStatus = INACTIVE_READONLY_STATUS;
                }
            }

            bool mbIsReadonlyMode;
            string mStatus = INACTIVE_READONLY_STATUS;

            object mSyncLock = new object();
        }

        /// <summary>
        /// File-backed store: the mode is on exactly when the status file exists, and the file's
        /// first line holds the status text. Writers open the file without truncating it, so
        /// writing "active" over the longer entering text leaves that text's tail after a line
        /// break. GetStatus reads only the first line and still gets "active".
        /// </summary>
        class MultiInstanceReadonlyStatusInfo : IReadonlyStatusInfo
        {
            const FileShare STATUS_SHARE = FileShare.Delete | FileShare.ReadWrite;

            /// <summary>
            /// A missing file reports inactive without opening anything.
            /// </summary>
            string IReadonlyStatusInfo.GetStatus()
            {
                mSyncLock.Acquire();
                try
                {
                    if (!File.Exists(mStatusFilePath))
                        return INACTIVE_READONLY_STATUS;

                    using (StreamReader reader = new StreamReader(
                        new FileStream(
                            mStatusFilePath, FileMode.Open, FileAccess.Read,
                            FileShare.Delete | FileShare.ReadWrite)))
                    {
                        return reader.ReadLine();
                    }
                }
                finally
                {
                    mSyncLock.Release();
                }
            }
            bool IReadonlyStatusInfo.IsReadonlyModeEnabled()
            {
                mSyncLock.Acquire();

                try
                {
                    return File.Exists(mStatusFilePath);
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            void IReadonlyStatusInfo.SetEnteringReadonlyMode()
            {
                mSyncLock.Acquire();

                try
                {
                    using (StreamWriter writer = BuildStreamWriter(mStatusFilePath))
                    {
                        writer.WriteLine(ENTERING_READONLY_STATUS);
                    }
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            void IReadonlyStatusInfo.SetReadonlyModeActive()
            {
                mSyncLock.Acquire();

                try
                {
                    using (StreamWriter writer = BuildStreamWriter(mStatusFilePath))
                    {
                        writer.WriteLine(ACTIVE_READONLY_STATUS);
                    }
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            /// <summary>
            /// Deleting the file is what turns the mode off, since IsReadonlyModeEnabled only
            /// checks whether the file exists.
            /// </summary>
            void IReadonlyStatusInfo.SetReadonlyModeInactive()
            {
                mSyncLock.Acquire();

                try
                {
                    File.Delete(mStatusFilePath);
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            static StreamWriter BuildStreamWriter(string path)
            {
                return new StreamWriter(
                    new FileStream(
                        path, FileMode.OpenOrCreate, FileAccess.Write,
                        FileShare.Delete | FileShare.ReadWrite));
            }

            readonly string mStatusFilePath = ShareFolder.Get().GetServerDataPath(
                "readonly_status");
            readonly ILock mSyncLock = new MultiInstanceLock(
                ShareFolder.Get().GetServerLockPathForObject(
                    "readonly_status"));
        }


        /// <summary>
        /// Supplies Enter with the method calls and explicit transaction ids it must wait for.
        /// </summary>
        public interface IGetActiveCalls
        {
            List<PlasticMethodCall> GetRunningMethodCalls();
            List<Guid> GetRunningExplicitTransactions();
        }

        /// <summary>
        /// Status store behind ReadonlyMode, implemented by the standard in-memory class and the
        /// multi-instance file class.
        /// </summary>
        interface IReadonlyStatusInfo
        {
            bool IsReadonlyModeEnabled();
            string GetStatus();
            void SetEnteringReadonlyMode();
            void SetReadonlyModeActive();
            void SetReadonlyModeInactive();
        }
    }
}
