/*
 * Maps a header-prefixed storage file into memory and hands out raw pointers to it, guarded by a
 * ReaderWriterLockSlim. Each Acquire*Pointer call must be followed by its Release*Pointer call.
 * Reads take the read lock and edits take the write lock. Appends take the upgradeable read lock,
 * and upgrade to the write lock only to remap a larger file or to publish the new length. The
 * content length is kept both in the mapped header and in mLength, and every release runs an
 * integrity check against the header. Growing and truncating unmap the file and map it again
 * through Open, while closing only unmaps it.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

using Codice.LogWrapper;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    // Note that there is a locker by each serializer, but this could be a shared object
    // a kind of person versus car problem, you cannot separate the locking tech from the
    // filesystem serializer.
    internal class HighPerfMemoryMappedFile : IMemoryMappedStorageFile
    {
        public string FilePath { get { return mFilePath; } }

        /// <summary>
        /// Only stores settings and builds the integrity checker; nothing is mapped until Open
        /// runs, so mPtr stays null until then.
        /// </summary>
        internal HighPerfMemoryMappedFile(string path, short fsVersion, int structSize)
        {
            mFilePath = path;
            mFsVersion = fsVersion;
            mIntegrity = new ValidateMemoryMappedFileIntegrity(mFilePath, structSize);
        }

        /// <summary>
        /// Maps the file with room for at least neededSize bytes and loads the content length from
        /// the header; Truncate and AcquireForAppend call it again after CloseFile while they hold
        /// the write lock.
        /// </summary>
        internal unsafe void Open(long neededSize)
        {
            mIntegrity.CheckExistCorruptedFile();

            try
            {
                long totalDiskSize = MemoryMappedStorageFile.GetSize(neededSize, 
                    MemoryMappedStorageFile.GetFileSize(mFilePath));

                mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                    mFilePath, totalDiskSize, FileMode.Open);

                mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(mMemoryMappedFile);
                mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

                // Runs before the version check, which reads the version from the same mapped
                // header.
                MemoryMappedStorageFile.TryToFixUninitialisedVersion(mPtr, mFsVersion);

                CheckFileVersion.Check(mFilePath, MemoryMappedStorageFile.GetVersion(mPtr),
                    mFsVersion, false);

                mLength = MemoryMappedStorageFile.GetLength(mPtr);
                mTotalDiskSize = totalDiskSize;

                mIntegrity.EnsureValidLengthForOpen(mLength, mTotalDiskSize);
            }
            catch
            {
                // A failed open releases whatever view or mapping was created so far, so no
                // half-open mapping is left behind the exception.
                CloseFile();
                throw;
            }
        }

        void IMemoryMappedStorageFile.Close()
        {
            // Just to prevent a call to this in the middle of an access
            mLock.EnterWriteLock();

            try
            {
                CloseFile();
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        long IMemoryMappedStorageFile.GetLengthForTesting()
        {
            mLock.EnterReadLock();
            try
            {
                return mLength;
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        unsafe short IMemoryMappedStorageFile.GetFsVersion()
        {
            mLock.EnterReadLock();
            try
            {
                return MemoryMappedStorageFile.GetVersion(mPtr);
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        void IMemoryMappedStorageFile.Truncate(long newSize)
        {
            mLock.EnterWriteLock();

            try
            {
                // The view and mapping are closed before SetLength so the file itself can be
                // resized. Open(0) then maps it again and rereads the length, all inside the write
                // lock, so no caller holds a pointer meanwhile.
                CloseFile();

                using (FileStream stream = File.Open(mFilePath, FileMode.Open))
                {
                    stream.SetLength(newSize);
                }

                Open(0);
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns with the upgradeable read lock still held. writeOffset is the current content
        /// end, the offset from the returned base pointer where new bytes go, and
        /// ReleaseAppendPointer must follow to publish them and free the lock.
        /// </summary>
        unsafe byte* IMemoryMappedStorageFile.AcquireAppendPointer(long sizeToWrite, out long writeOffset)
        {
            AcquireForAppend(sizeToWrite);

            writeOffset = mLength;

            return mPtr;
        }

        /// <summary>
        /// The write lock stays held until ReleaseEditPointer, which checks the header length
        /// against mLength before flushing.
        /// </summary>
        unsafe byte* IMemoryMappedStorageFile.AcquireEditPointer()
        {
            AcquireForEdit();

            return mPtr;
        }

        unsafe byte* IMemoryMappedStorageFile.AcquireEditPointer(out long length)
        {
            AcquireForEdit();

            length = mLength;
            return mPtr;
        }

        /// <summary>
        /// The read lock is held until ReleaseReadPointer, so the returned length and pointer
        /// cannot be changed by a remap while the caller reads.
        /// </summary>
        unsafe byte* IMemoryMappedStorageFile.AcquireReadPointer(out long length)
        {
            AquireForRead();

            length = mLength;
            return mPtr;
        }

        unsafe void IMemoryMappedStorageFile.ReleaseAppendPointer(long writtenSize)
        {
            try
            {
                // The integrity check runs before anything is published, and a failure still exits
                // the upgradeable lock through the finally block.
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLength, mPtr);

                // A zero or negative size publishes nothing, but the finally block still releases
                // the lock taken by AcquireForAppend.
                if (writtenSize <= 0)
                    return;

                mIntegrity.EnsureValidWrittenSize(writtenSize);

                // The written bytes are flushed before the header length is raised, and the header
                // is flushed again after that. Example: mLength 500 and writtenSize 40 make both
                // the header and mLength 540.
                MemoryMappedStorageFile.Flush(mViewAccessor);

                // Taking the write lock waits for current readers, so no reader sees mLength and
                // the header disagree.
                mLock.EnterWriteLock();

                try
                {
                    MemoryMappedStorageFile.SetLength(mPtr, mLength + writtenSize);

                    MemoryMappedStorageFile.Flush(mViewAccessor);

                    mLength += writtenSize;
                }
                finally
                {
                    mLock.ExitWriteLock();
                }

                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, DateTime.UtcNow);

                mLog.DebugFormat(
                    "Write {0} bytes on '{1}'. New content size: {2} bytes.",
                    writtenSize, mFilePath, mLength);
            }
            finally
            {
                // Pairs with the EnterUpgradeableReadLock from AcquireForAppend, and runs on every
                // path out of this method, including exceptions.
                mLock.ExitUpgradeableReadLock();
            }
        }

        unsafe void IMemoryMappedStorageFile.ReleaseEditPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLength, mPtr);
                // Edits leave the length alone, so only a flush and a timestamp update are needed
                // before the write lock from AcquireForEdit is freed.
                MemoryMappedStorageFile.Flush(mViewAccessor);
                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, DateTime.UtcNow);
            }
            finally
            {
                mLock.ExitWriteLock();
            }
        }

        unsafe void IMemoryMappedStorageFile.ReleaseReadPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLength, mPtr);
            }
            finally
            {
                mLock.ExitReadLock();
            }
        }

        void AcquireForAppend(long sizetoWrite)
        {
            mIntegrity.CheckIsCorrupted();

            mLock.EnterUpgradeableReadLock();

            try
            {
                long totalFileSize = mLength + sizetoWrite;

                // Example: with mLength 1000 and sizetoWrite 200, an mTotalDiskSize of 1024 gives
                // 1200 > 1024, so the file is remapped with 1200 bytes needed; with 2048 the
                // method returns at once.
                if (totalFileSize <= mTotalDiskSize)
                    return;

                // Upgrading from the upgradeable lock waits for readers to leave before the
                // mapping they point into is replaced.
                mLock.EnterWriteLock();
                try
                {
                    CloseFile();
                    Open(totalFileSize);
                }
                finally
                {
                    mLock.ExitWriteLock();
                }
            }
            catch
            {
                // On success the upgradeable lock stays held for the caller; only a failure
                // releases it here.
                mLock.ExitUpgradeableReadLock();
                throw;
            }
        }

        void AcquireForEdit()
        {
            mIntegrity.CheckIsCorrupted();
            mLock.EnterWriteLock();
        }

        void AquireForRead()
        {
            mIntegrity.CheckIsCorrupted();
            mLock.EnterReadLock();
        }

        unsafe void CloseFile()
        {
            if (mViewAccessor != null)
            {
                // The pointer taken on the view handle is released before the view is disposed,
                // then the mapping is disposed. Each step is skipped when already done, so
                // repeated calls do nothing more.
                mViewAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
                mViewAccessor.Dispose();
                mViewAccessor = null;
            }

            if (mMemoryMappedFile == null)
                return;

            mMemoryMappedFile.Dispose();
            mMemoryMappedFile = null;
            mLength = 0;
            mPtr = null;
        }

        readonly ValidateMemoryMappedFileIntegrity mIntegrity;
        readonly string mFilePath;
        readonly short mFsVersion;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// Bytes currently mapped, which is the room appends can use before a remap is needed.
        /// </summary>
        long mTotalDiskSize;
        /// <summary>
        /// Content length as last read from the header or raised by ReleaseAppendPointer; it is
        /// reset to 0 when the mapping is closed.
        /// </summary>
        long mLength;
        /// <summary>
        /// Base address of the mapped view; it is null whenever no mapping is open.
        /// </summary>
        volatile unsafe byte* mPtr;
        MemoryMappedViewAccessor mViewAccessor;
        MemoryMappedFile mMemoryMappedFile;

        readonly ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();
    }
}
