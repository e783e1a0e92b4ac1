/*
 * Shares lock state between server processes through a folder with one file per transaction. Each
 * file holds the owning process id and start time, followed by the exclusive and shared id lists.
 * A cross-process ILock taken in LockStorage and released in UnlockStorage serializes all file
 * access. GetLockedObjects reads every file. It deletes empty files and files whose owner process
 * is gone or was replaced by a new process with the same pid. The rest are split into the caller's
 * own set and everyone else's. Implicit transactions get a file name with a random per-process
 * prefix so thread ids from different processes cannot collide.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using Codice.LogWrapper;

namespace Codice.CM.Server.Lock
{
    public class MultiInstanceRepositoryLockStorage : IRepositoryLockStorage
    {
        /// <summary>
        /// The current pid and start ticks are stamped into every file this instance writes, so
        /// other instances can check whether the writer is still alive.
        /// </summary>
        public MultiInstanceRepositoryLockStorage(string folder, string lockFile)
        {
            mFolder = folder;
            mSyncLock = new MultiInstanceLock(lockFile);

            using (Process currentProcess = Process.GetCurrentProcess())
            {
                mPid = currentProcess.Id;
                mStartTime = currentProcess.StartTime.Ticks;
            }
        }

        void IRepositoryLockStorage.LockStorage()
        {
            mSyncLock.Acquire();
        }

        void IRepositoryLockStorage.UnlockStorage()
        {
            mSyncLock.Release();
        }

        /// <summary>
        /// A missing file means nothing to release.
        /// </summary>
        void IRepositoryLockStorage.UnlockObjects(TransactionId trId)
        {
            string trFile = GetTransactionFile(trId, mFolder);

            if (!File.Exists(trFile))
                return;

            File.Delete(trFile);
        }

        RepLocks IRepositoryLockStorage.GetLockedObjects(TransactionId trId)
        {
            string transaction = GetTransactionString(trId);

            RepLocks result = new RepLocks();

            // Every file in the folder is read as a transaction file.
            foreach (string lockPath in GetExistingFileLocks(mFolder))
            {
                MultiInstanceTransactionLocks trLocks =
                    TransactionLocksSerializer.Deserialize(lockPath);

                // Null comes from a zero-length file.
                if (trLocks == null)
                {
                    mLog.InfoFormat(
                        "Going to delete the empty transaction file '{0}'.",
                        lockPath);
                    File.Delete(lockPath);
                    continue;
                }

                if (IsAbandonedTransaction(trLocks.Pid, trLocks.StartTime))
                {
                    mLog.InfoFormat(
                        "The process pid:{0}, startTime:{1} doesn't exist. Going to delete the " +
                        "transaction file '{2}'.",
                        trLocks.Pid, DateTime.FromFileTime(trLocks.StartTime), lockPath);
                    File.Delete(lockPath);
                    continue;
                }

                // The caller's own file is recognised by its name suffix.
                if (lockPath.EndsWith(transaction))
                {
                    result.TrLocks = trLocks.Locks;
                    continue;
                }

                result.OtherLocks.Add(trLocks.Locks);
            }

            return result;
        }

        /// <summary>
        /// Any failure to query the pid, such as no such process, counts as abandoned, except a
        /// live process whose start time can't be read, such as one of another user.
        /// </summary>
        private bool IsAbandonedTransaction(int pid, long startTime)
        {
            // The running process's own files are never treated as abandoned.
            if (pid == mPid && startTime == mStartTime)
                return false;

            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    // A live process with a different start time means the pid was reused by
                    // another process, so the stored owner is gone.
                    return process.StartTime.Ticks != startTime;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Overwrites the transaction's file with the full merged set and this process's identity.
        /// </summary>
        void IRepositoryLockStorage.LockObjects(
            TransactionId trId,
            TransactionLocks transactionLocks)
        {
            string trFile = GetTransactionFile(trId, mFolder);

            TransactionLocksSerializer.Serialize(
                trFile,
                transactionLocks,
                mPid,
                mStartTime);
        }

        static string[] GetExistingFileLocks(string folder)
        {
            return Directory.GetFiles(folder);
        }

        static string GetTransactionFile(TransactionId trId, string folder)
        {
            return Path.Combine(folder, GetTransactionString(trId));
        }

        /// <summary>
        /// Implicit: "&lt;per-process prefix&gt;-&lt;thread id&gt;". Explicit: the transaction's
        /// Guid string.
        /// </summary>
        static string GetTransactionString(TransactionId trId)
        {
            if (trId.IsImplictTransaction)
            {
                return string.Format(
                    "{0}-{1}", mInstanceImplictPrefix, trId.ImplicitTransactionId);
            }

            return trId.ExplicitTransactionId.ToString();
        }

        /// <summary>
        /// File layout: Int32 pid, Int64 start ticks, then the exclusive list and the shared list,
        /// each as an Int32 count followed by that many strings.
        /// </summary>
        public class TransactionLocksSerializer
        {
            internal static MultiInstanceTransactionLocks Deserialize(string path)
            {
                // OpenOrCreate means a missing path is created empty and then reported as null.
                var stream = BuildStream(path);

                if (stream.Length == 0)
                {
                    stream.Close();
                    return null;
                }

                var reader = new PlasticBinaryReader(stream);
                try
                {
                    var trLocks = new MultiInstanceTransactionLocks();
                    DeserializeProcessInfo(
                        reader, out trLocks.Pid, out trLocks.StartTime);
                    DeserializeLocks(reader, trLocks.Locks.ExclusiveLocks);
                    DeserializeLocks(reader, trLocks.Locks.SharedLocks);
                    return trLocks;
                }
                finally
                {
                    reader.Close();
                }
            }

            public static void Serialize(string path, TransactionLocks trLocks, int pid, long startTime)
            {
                var stream = BuildStream(path);

                var writer = new PlasticBinaryWriter(stream);
                try
                {
                    SerializeProcessInfo(writer, pid, startTime);
                    SerializeLocks(writer, trLocks.ExclusiveLocks);
                    SerializeLocks(writer, trLocks.SharedLocks);
                    // Just in case the new file is smaller
                    stream.SetLength(stream.Position);
                }
                finally
                {
                    writer.CloseFile();
                }
            }

            static void DeserializeProcessInfo(
                PlasticBinaryReader reader,
                out int pid, out long startTime)
            {
                pid = reader.ReadInt32();
                startTime = reader.ReadInt64();
            }

            static void SerializeProcessInfo(
                PlasticBinaryWriter writer,
                int pid,
                long startTime)
            {
                writer.WriteInt32(pid);
                writer.WriteInt64(startTime);
            }

            static void DeserializeLocks(PlasticBinaryReader reader, IList<string> locks)
            {
                int lockCount = reader.ReadInt32();
                for (int i = 0; i < lockCount; i++)
                {
                    locks.Add(reader.ReadString());
                }
            }

            static void SerializeLocks(
                PlasticBinaryWriter writer,
                List<string> datalocks)
            {
                writer.WriteInt32(datalocks.Count);
                foreach (string datalock in datalocks)
                {
                    writer.WriteString(datalock);
                }
            }

            static FileStream BuildStream(string path)
            {
                // FileShare.None opens the file exclusively, so any other open of the same file
                // fails with IOException while this stream is held.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
        }

        public class MultiInstanceTransactionLocks
        {
            public int Pid;
            public long StartTime;
            public TransactionLocks Locks = new TransactionLocks();
        }

        ILock mSyncLock;
        string mFolder;
        int mPid;
        long mStartTime;

        /// <summary>
        /// Static, so one random value per process is used for all implicit transaction file names.
        /// </summary>
        static string mInstanceImplictPrefix = Guid.NewGuid().ToString();

        static ILog mLog = LogManager.GetLogger("Transaction");
    }
}
