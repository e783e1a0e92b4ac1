/*
 * Serializes access to a repository's sync storage folder across threads and processes. Get hands
 * out one StorageLock per folder within the process, kept in a static dictionary guarded by a
 * static lock. Lock takes a non-blocking Monitor and then opens storage.lock with no sharing, and
 * on success writes the caller's message to storage.lock.msg. When the lock is busy it throws with
 * the holder's message. Release deletes the message file and then frees the file handle and the
 * Monitor, so it must run on the thread that locked.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync.Storage
{
    public class StorageLock
    {
        public static StorageLock Get(string type, Guid repGuid)
        {
            string repStorageFolder = SyncStorageFolder.
                GetRepositoryStorageFolder(type, repGuid);

            lock (mLock)
            {
                // Keying by folder path makes every caller for the same type and repository GUID
                // share one instance, and so one Monitor.
                if (!mLocks.TryGetValue(repStorageFolder, out StorageLock storageLock))
                {
                    storageLock = new StorageLock(repStorageFolder);
                    mLocks.Add(repStorageFolder, storageLock);
                }

                return storageLock;
            }
        }

        public void Lock(string lockMessage)
        {
            string lockMsgFile = GetLockMessageFilePath(mRepStorageFolder);

            // This does not wait: a busy lock fails at once.
            if (mMultiProcessLock.Lock())
            {
                if (String.IsNullOrEmpty(lockMessage))
                    return;

                // The message is written only after the file lock is held, so a competitor
                // arriving in between finds no message file and gets the generic text.
                File.WriteAllText(lockMsgFile, lockMessage);
                return;
            }

            // A holder in this process or another one leads here, and the exception text is that
            // holder's message, or a generic or empty one if the file is missing or unreadable.
            string msg = TryReadCurrentLockMessage(mRepStorageFolder, lockMsgFile);
            throw new Exception(msg);
        }

        public void Release()
        {
            // Message removal comes first and never throws, so the file lock is still freed if the
            // delete fails.
            TryDeleteLockMessage(mRepStorageFolder);
            mMultiProcessLock.Release();
        }

        StorageLock(string repStorageFolder)
        {
            mRepStorageFolder = repStorageFolder;
            mMultiProcessLock = new MultiProcessLock(Path.Combine(
                mRepStorageFolder, LOCK_FILE));
        }

        static void TryDeleteLockMessage(string folder)
        {
            string lockMsgFile = GetLockMessageFilePath(folder);

            try
            {
                if (!File.Exists(lockMsgFile))
                    return;

                File.Delete(lockMsgFile);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Failed to remove the lock info file {0}. Error: {1}",
                    lockMsgFile, ex.Message);
            }
        }

        static string TryReadCurrentLockMessage(string folder, string lockMsgFile)
        {
            try
            {
                if (!File.Exists(lockMsgFile))
                {
                    return string.Format("The storage folder '{0}' is locked " +
                        "by another GitSync or GitServer operation and cannot " + 
                        "be accessed right now ", folder);
                }

                using (StreamReader reader = StreamBuilder.BuildStreamReader(
                    lockMsgFile))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Failed to get the lock info from file {0}. Error: {1}",
                    lockMsgFile, ex.Message);
                // An empty message is returned so that Lock still throws.
                return string.Empty;
            }
        }

        static string GetLockMessageFilePath(string folder)
        {
            return Path.Combine(folder, LOCK_MSG_FILE);
        }

        public class MultiProcessLock
        {
            public MultiProcessLock(string file)
            {
                mLockFilePath = file;
            }

            public bool Lock()
            {
                // Monitor is reentrant: a second Lock on the same thread passes TryEnter, finds
                // mStream set, exits once and throws.
                if (!System.Threading.Monitor.TryEnter(mLock))
                    return false;

                if (mStream != null)
                {
                    System.Threading.Monitor.Exit(mLock);
                    throw new Exception("The FileMutex is already acquired.");
                }

                try
                {
                    // FileShare.None makes the same open fail in any other process while this
                    // stream is open; the file stays on disk after release, and OpenOrCreate
                    // reuses it.
                    mStream = new FileStream(
                        mLockFilePath, FileMode.OpenOrCreate, 
                        FileAccess.ReadWrite, FileShare.None);

                    return true;
                }
                catch (Exception e)
                {
                    mLog.WarnFormat("Failed to get the file lock for file {0}. Error: {1}",
                        mLockFilePath, e.Message);

                    System.Threading.Monitor.Exit(mLock);
                    return false;
                }
            }

            public void Release()
            {
                try
                {
                    ReleaseStream();
                }
                finally
                {
                    // Monitor.Exit must run on the thread that entered, so Release needs a prior
                    // successful Lock on the same thread.
                    System.Threading.Monitor.Exit(mLock);
                }
            }

            void ReleaseStream()
            {
                mStream.Close();
                mStream = null;
            }

            readonly string mLockFilePath;

            volatile FileStream mStream;

            object mLock = new object();
        }

        readonly string mRepStorageFolder;

        readonly MultiProcessLock mMultiProcessLock;

        static object mLock = new object();

        static Dictionary<string, StorageLock> mLocks =
            new Dictionary<string, StorageLock>();

        static readonly ILog mLog = LogManager.GetLogger("sync");

        const string LOCK_FILE = "storage.lock";
        const string LOCK_MSG_FILE = "storage.lock.msg";
    }
}
