/*
 * Maps a storage file only for the span of one operation. Each Acquire call takes the lock, maps
 * the file and returns a raw pointer to its start. The matching Release call checks the header
 * length, flushes, updates timestamps, unmaps and releases the lock. Every Acquire must be paired
 * with exactly one Release, or with the replace commit or rollback, because the lock stays held
 * and the pointer, view and map are instance state shared between the two calls. In multi-instance
 * mode a lock file and separate edition and last-write timestamp files are used; otherwise an
 * in-process lock is used and both timestamps stay null.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs
{
    public class StandardPerfMemoryMappedFile : IMemoryMappedStorageFile
    {
        public string FilePath { get { return mFilePath; } }

        public static StandardPerfMemoryMappedFile Build(
            string path,
            short fsVersion,
            int structSize)
        {
            return new StandardPerfMemoryMappedFile(
                path,
                fsVersion,
                structSize,
                null,
                null,
                null);
        }

        public static StandardPerfMemoryMappedFile BuildForMultiInstance(
            string path,
            short fsVersion,
            int structSize,
            string editionFile,
            string lastWriteFile,
            string lockFile)
        {
            return new StandardPerfMemoryMappedFile(
                path,
                fsVersion,
                structSize,
                editionFile,
                lastWriteFile,
                lockFile);
        }

        /// <summary>
        /// A null or empty lockFilePath selects the in-process lock and leaves both timestamps
        /// null, and the edition and last-write paths are then ignored.
        /// </summary>
        StandardPerfMemoryMappedFile(
            string path,
            short fsVersion,
            int structSize,
            string editionFilePath,
            string lastWriteFilePath,
            string lockFilePath)
        {
            mFilePath = path;
            mFsVersion = fsVersion;
            mIntegrity = new ValidateMemoryMappedFileIntegrity(mFilePath, structSize);

            if (string.IsNullOrEmpty(lockFilePath))
            {
                mLock = new StandardMemoryLock();
                return;
            }

            mLock = new MultiInstanceLock(lockFilePath);

            mLastEditionTimestamp = new FileTimestamp(
                editionFilePath);

            mLastWriteTimestamp = new FileTimestamp(
                lastWriteFilePath);
        }

        internal DateTime GetLastEditionUtcTimeOnMultiInstance()
        {
            CmAssert.CheckNull(
                mLastEditionTimestamp,
                "The last edition timestamp is only available in " +
                    "multi-instance mode");

            return mLastEditionTimestamp.Read();
        }

        internal DateTime GetLastWriteUtcTimeOnMultiInstance()
        {
            CmAssert.CheckNull(
                mLastWriteTimestamp,
                "The last write timestamp is only available in " +
                    "multi-instance mode");

            return mLastWriteTimestamp.Read();
        }

        /// <summary>
        /// Takes the lock and maps the file as a read does. The caller must finish with
        /// CommitForReplace or RollbackForReplace, and only those release the lock.
        /// </summary>
        internal unsafe byte* AcquireForReplace(out long length)
        {
            length = Acquire(0);
            return mPtr;
        }

        /// <summary>
        /// Unmaps first so the current file is no longer held open. It then deletes any older
        /// backup, renames the current file to path plus backupExtension and moves the new content
        /// into its place. The lock is released even if a move throws, and the map is not reopened
        /// here.
        /// </summary>
        internal void CommitForReplace(string newFileContentPath, string backupExtension)
        {
            try
            {
                CloseFile();

                string oFilePath = mFilePath + backupExtension;

                if (File.Exists(oFilePath))
                    File.Delete(oFilePath);

                File.Move(mFilePath, oFilePath);
                File.Move(newFileContentPath, mFilePath);
            }
            finally
            {
                mLock.Release();
            }
        }

        internal void RollbackForReplace()
        {
            CloseAndReleaseLock();
        }

        /// <summary>
        /// Nothing stays mapped between operations, since each Release unmaps the file.
        /// </summary>
        void IMemoryMappedStorageFile.Close()
        {
            //NOTE: Nothing to close, sorry.
        }

        /// <summary>
        /// Returns the header length, or DataOffset for an unset header, under the lock and unmaps
        /// again before returning.
        /// </summary>
        long IMemoryMappedStorageFile.GetLengthForTesting()
        {
            mLock.Acquire();

            try
            {
                return OpenFile(0);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        unsafe short IMemoryMappedStorageFile.GetFsVersion()
        {
            mLock.Acquire();

            try
            {
                OpenFile(0);

                return MemoryMappedStorageFile.GetVersion(mPtr);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        /// <summary>
        /// Changes the physical file size directly under the lock without mapping it; the header
        /// length is left untouched.
        /// </summary>
        void IMemoryMappedStorageFile.Truncate(long newSize)
        {
            mLock.Acquire();

            try
            {
                using (FileStream inputStream = File.Open(mFilePath, FileMode.Open))
                {
                    inputStream.SetLength(newSize);
                }
            }
            finally
            {
                mLock.Release();
            }
        }

        /// <summary>
        /// writeOffset is the header length, which is the first free byte. The file has already
        /// been grown to fit sizeToWrite, and the caller writes at that offset and then calls
        /// ReleaseAppendPointer with the byte count.
        /// </summary>
        unsafe byte* IMemoryMappedStorageFile.AcquireAppendPointer(
            long sizeToWrite, out long writeOffset)
        {
            writeOffset = Acquire(sizeToWrite);
            return mPtr;
        }

        unsafe byte* IMemoryMappedStorageFile.AcquireEditPointer()
        {
            Acquire(0);
            return mPtr;
        }

        unsafe byte* IMemoryMappedStorageFile.AcquireEditPointer(
            out long length)
        {
            length = Acquire(0);
            return mPtr;
        }

        unsafe byte* IMemoryMappedStorageFile.AcquireReadPointer(
            out long length)
        {
            length = Acquire(0);
            return mPtr;
        }

        /// <summary>
        /// The header length must still match the value read at open, or the file is marked
        /// corrupted. A written size of zero or less leaves the header and timestamps alone. The
        /// data is flushed before the new length is stored and flushed again afterwards. Example:
        /// length 10 plus two 52-byte records (104 bytes) gives a new length of 114.
        /// </summary>
        unsafe void IMemoryMappedStorageFile.ReleaseAppendPointer(long writtenSize)
        {
            try
            {
                long length = MemoryMappedStorageFile.GetLength(mPtr);

                mIntegrity.EnsureLengthIsNotChangedInPtr(mLengthOnlyUsedToCheckIntegrity, length);

                if (writtenSize <= 0)
                    return;

                mIntegrity.EnsureValidWrittenSize(writtenSize);

                MemoryMappedStorageFile.Flush(mViewAccessor);
                MemoryMappedStorageFile.SetLength(mPtr, length + writtenSize);
                MemoryMappedStorageFile.Flush(mViewAccessor);

                // The multi-instance last-write file and the storage file's own write time both
                // get the same instant.
                DateTime now = DateTime.UtcNow;
                if (mLastWriteTimestamp != null)
                    mLastWriteTimestamp.Write(now);

                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, now);

                mLog.DebugFormat("Write {0} bytes on '{1}'. New content size: {2} bytes.",
                    writtenSize, mFilePath, length + writtenSize);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        /// <summary>
        /// In-place edits keep the header length, so only the length check, a flush and the
        /// timestamps remain. In multi-instance mode only the edition timestamp changes here.
        /// </summary>
        unsafe void IMemoryMappedStorageFile.ReleaseEditPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLengthOnlyUsedToCheckIntegrity, mPtr);

                MemoryMappedStorageFile.Flush(mViewAccessor);

                DateTime now = DateTime.UtcNow;
                if (mLastEditionTimestamp != null)
                    mLastEditionTimestamp.Write(now);

                MemoryMappedStorageFile.UpdateWriteTimestamp(mFilePath, now);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        unsafe void IMemoryMappedStorageFile.ReleaseReadPointer()
        {
            try
            {
                mIntegrity.EnsureLengthIsNotChangedInPtr(mLengthOnlyUsedToCheckIntegrity, mPtr);
            }
            finally
            {
                CloseAndReleaseLock();
            }
        }

        /// <summary>
        /// On success the lock stays held for the matching Release. On failure the file is unmapped
        /// and the lock released before the exception is rethrown.
        /// </summary>
        long Acquire(long sizetoWrite)
        {
            mLock.Acquire();

            try
            {
                return OpenFile(sizetoWrite);
            }
            catch
            {
                CloseAndReleaseLock();
                throw;
            }
        }

        /// <summary>
        /// Fails at once if a corruption marker exists. Otherwise it maps the file at its current
        /// size, repairs a version of -1 and checks the version, then validates the header length.
        /// If length plus sizeToWrite exceeds the physical size, it remaps with a larger capacity,
        /// which grows the file. Example: size 65536, length 65500 and 100 bytes to write need
        /// 65600, so the file becomes 589824 bytes.
        /// </summary>
        unsafe long OpenFile(long sizeToWrite)
        {
            mIntegrity.CheckExistCorruptedFile();

            mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                mFilePath, 0, FileMode.Open);

            mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(
                mMemoryMappedFile);
            mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);
            MemoryMappedStorageFile.TryToFixUninitialisedVersion(mPtr, mFsVersion);
            CheckFileVersion.Check(
                mFilePath,
                MemoryMappedStorageFile.GetVersion(mPtr),
                mFsVersion,
                mLastEditionTimestamp != null);

            long length = MemoryMappedStorageFile.GetLength(mPtr);

            long physicalFileSize = MemoryMappedStorageFile.GetFileSize(mFilePath);

            long totalSpaceNeeded = length + sizeToWrite;

            // Kept so each Release can detect whether the header length changed during the
            // operation.
            mLengthOnlyUsedToCheckIntegrity = length;
            mIntegrity.EnsureValidLengthForOpen(mLengthOnlyUsedToCheckIntegrity, totalSpaceNeeded);

            if (totalSpaceNeeded <= physicalFileSize)
                return length;

            long newFileSizeInBytes = MemoryMappedStorageFile.GetSize(
                totalSpaceNeeded, physicalFileSize);

            // The old view and map are closed before remapping, so mPtr must not be used until the
            // new pointer is taken.
            CloseFile();

            mMemoryMappedFile = MemoryMappedStorageFile.BuildOsMemoryMappedFile(
                mFilePath, newFileSizeInBytes, FileMode.Open);

            mViewAccessor = MemoryMappedStorageFile.CreateViewAccessor(
                mMemoryMappedFile);
            mPtr = MemoryMappedStorageFile.GetAccessPointer(mViewAccessor);

            return length;
        }

        /// <summary>
        /// The lock is released even if unmapping throws.
        /// </summary>
        void CloseAndReleaseLock()
        {
            try
            {
                CloseFile();
            }
            finally
            {
                mLock.Release();
            }
        }

        /// <summary>
        /// Releases the pointer reference before disposing the view, then disposes the map. Calling
        /// it when nothing is mapped does nothing.
        /// </summary>
        unsafe void CloseFile()
        {
            if (mViewAccessor != null)
            {
                mViewAccessor.SafeMemoryMappedViewHandle.ReleasePointer();
                mViewAccessor.Dispose();
                mViewAccessor = null;
            }

            if (mMemoryMappedFile != null)
            {
                mMemoryMappedFile.Dispose();
                mMemoryMappedFile = null;
            }

            mPtr = null;
        }

        readonly ILock mLock;

        /// <summary>
        /// Set by OpenFile and read by the Release methods; it is null whenever no file is mapped.
        /// </summary>
        volatile unsafe byte* mPtr;

        MemoryMappedViewAccessor mViewAccessor;
        MemoryMappedFile mMemoryMappedFile;

        readonly string mFilePath;
        readonly short mFsVersion;

        readonly FileTimestamp mLastEditionTimestamp = null;
        readonly FileTimestamp mLastWriteTimestamp = null;

        /// <summary>
        /// Zero, its value before any open, makes ValidateMemoryMappedFileIntegrity skip the length
        /// comparison.
        /// </summary>
        long mLengthOnlyUsedToCheckIntegrity;
        readonly ValidateMemoryMappedFileIntegrity mIntegrity;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
