/*
 * Guards one on-disk data file whose header is a short format version followed by a long content
 * length, with data starting at DATA_OFFSET. Every Acquire* call takes the in-process lock, plus a
 * cross-process file mutex when a lock file was given, and keeps it on success. The matching
 * Commit*, Rollback* or Release* call releases it in a finally block, and a failed Acquire*
 * releases it before rethrowing. Appends write in place and only count once commit rewrites the
 * length field. Reset and edition write a fresh temporary file, which replaces the original at
 * commit. Readers check the version and that the stored length does not exceed the file size.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    // This class is used to protected chunks of code when a certain file is accessed.
    // There can be any number of readers but only one writer at a time.

    // Note that there is a locker by each serializer, but this could be a shared object
    // a kind of person versus car problem, you cannot separate the locking tech from the
    // filesystem serializer.
    public class LockedStorageFile
    {
        /// <summary>
        /// Reset and edition write into the path plus this suffix and move that file over the
        /// original at commit.
        /// </summary>
        public const string EDIT_TMP_FILE_PATH_SUFIX = ".tmp";

        /// <summary>
        /// Format versions written in the header: data files and config files.
        /// </summary>
        public const short DATA_FORMAT_VERSION = 1;
        public const short CONFIG_FORMAT_VERSION = 1;

        public string FilePath { get { return mFilePath; } }

        /// <summary>
        /// The version takes offsets 0 to 1, the length takes offsets 2 to 9, and data starts at
        /// offset 10, so a file with no data stores a length of 10.
        /// </summary>
        const long LENGTH_OFFSET = sizeof(short); //FsVersion
        const long LENGTH_FIELD_SIZE = sizeof(long);
        public const long DATA_OFFSET = LENGTH_OFFSET + LENGTH_FIELD_SIZE;

        public static LockedStorageFile Build(string path)
        {
            // Uses the data-file format version.
            return Build(path, DATA_FORMAT_VERSION);
        }

        public static LockedStorageFile Build(string path, short fsVersion)
        {
            return new LockedStorageFile(path, fsVersion, null, null);
        }

        public static LockedStorageFile BuildForMultiInstance(
            string path, short fsVersion, string lastWriteFile, string lockFile)
        {
            return new LockedStorageFile(path, fsVersion, lastWriteFile, lockFile);
        }

        // Only one thread can write on a 'file' at a time.
        readonly ReaderWriterLockSlim mLock = new ReaderWriterLockSlim();

        LockedStorageFile(string path, short fsVersion, string lastWriteFile, string lockFile)
        {
            mFilePath = path;
            mFsVersion = fsVersion;

            // A non-empty lockFile alone turns on multi-instance mode. lastWriteFile is used only
            // in that mode, so single-instance files keep mFileLock and mLastWriteTimestamp null.
            mbUseMultiInstanceLock = !string.IsNullOrEmpty(lockFile);
            if (!mbUseMultiInstanceLock)
                return;

            mFileLock = new FileMutex(lockFile);
            mLastWriteTimestamp = new FileTimestamp(lastWriteFile);
        }

        /// <summary>
        /// Creates the directory if needed and writes a header-only file with length 10;
        /// FileMode.Create replaces any existing file.
        /// </summary>
        public static void Create(string path, short fsVersion)
        {
            string dirPath = Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            PlasticBinaryWriter writer = new PlasticBinaryWriter(new FileStream(
                path, FileMode.Create, System.IO.FileAccess.Write,
                FileShare.None));

            try
            {
                InitializeContent(writer, fsVersion);
            }
            finally
            {
                writer.CloseFile();
            }
        }

        internal void EnterReadLock()
        {
            // Without a lock file, any number of readers share the read lock. In multi-instance
            // mode reads are exclusive, taking the in-process write lock and then the file mutex
            // exactly like EnterWriteLock.
            if (!mbUseMultiInstanceLock)
            {
                mLock.EnterReadLock();
                return;
            }

            mLock.EnterWriteLock();
            mFileLock.WaitOne();
        }

        void ExitReadLock()
        {
            if (!mbUseMultiInstanceLock)
            {
                mLock.ExitReadLock();
                return;
            }

            // Releases in the reverse order of EnterReadLock: the file mutex first, then the
            // in-process lock.
            mFileLock.Release();
            mLock.ExitWriteLock();
        }

        public PlasticBinaryReader AcquireBinaryReader(out long length)
        {
            // On success the caller owns both the reader and the held lock and must pass the
            // reader to ReleaseReader. The reader is left just after the length field, at offset
            // 10, where the data starts.
            EnterReadLock();

            try
            {
                FileStream fileStream = BuildFileStreamToRead(mFilePath);
                PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);

                try
                {
                    CheckIsValidFsVersion(reader, mFilePath,
                        mFsVersion, mbUseMultiInstanceLock);

                    length = GetLength(reader);
                    // A file larger than its stored length is accepted with only a log entry,
                    // while a stored length larger than the file throws.
                    CheckIsValidFileSize(mFilePath, fileStream.Length, length);

                    mLog.DebugFormat(
                        "File '{0}' opened for reading. Length: {1} bytes. Size: {2} bytes.",
                        mFilePath, length, fileStream.Length);

                    return reader;
                }
                catch
                {
                    reader.Close();
                    throw;
                }
            }
            catch
            {
                // The inner catch closes the reader and this one gives back the lock, so a failed
                // open leaves neither behind.
                ExitReadLock();
                throw;
            }
        }

        public void ReleaseReader(PlasticBinaryReader reader)
        {
            try
            {
                reader.Close();
            }
            finally
            {
                ExitReadLock();
            }
        }

        internal void ReleaseBinaryWriterForEditFixedLengthFields(
            PlasticBinaryWriter writer)
        {
            try
            {
                writer.CloseFile();
            }
            finally
            {
                ExitWriteLock();
            }
        }

        internal bool IsFsVersionUpgradeNeeded()
        {
            // True when the stored version is older than the one this instance was built with;
            // GetFsVersion takes and frees the read lock by itself.
            return GetFsVersion() < mFsVersion;
        }

        internal short GetFsVersion()
        {
            EnterReadLock();

            try
            {
                FileStream fs = BuildFileStreamToRead(mFilePath);
                PlasticBinaryReader reader = new PlasticBinaryReader(fs);
                try
                {
                    return FsVersion.Read(reader);
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                ExitReadLock();
            }
        }

        public PlasticBinaryWriter AcquireBinaryWriterForAppend()
        {
            // Returns a writer positioned at the end of committed content, with the write lock
            // held until CommitForAppend or RollbackForAppend.
            EnterWriteLock();

            try
            {
                FileStream fileStream = new FileStream(mFilePath,
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);

                    // A new or empty file, which OpenOrCreate allows, just gets a header, leaving
                    // the writer at offset 10.
                    if (fileStream.Length == 0)
                    {
                        InitializeContent(writer, mFsVersion);
                        return writer;
                    }

                    CheckIsValidFsVersionOnWriter(fileStream, mFilePath, mFsVersion, mbUseMultiInstanceLock);

                    long length = GetLengthOnWriter(fileStream);

                    CheckIsValidFileSize(mFilePath, fileStream.Length, length);

                    // Bytes past the stored length are cut off first. Example: a length field of
                    // 120 on a 150-byte file trims the file to 120 bytes, and writing resumes at
                    // 120.
                    if (length != fileStream.Length)
                        TryFixFileLength(fileStream, length);

                    writer.Seek(length, SeekOrigin.Begin);

                    mLog.DebugFormat("File '{0}' opened for appending. Length: {1} bytes",
                        mFilePath, length);

                    return writer;
                }
                catch
                {
                    fileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        public void CommitForAppend(PlasticBinaryWriter writer)
        {
            try
            {
                // Rewriting the length field from the writer's position is what makes the appended
                // bytes count; until then readers still see the old length.
                long length = CommitNewData(writer, mLastWriteTimestamp, false);
                mLog.DebugFormat("Commit append for '{0}'. Length {1} bytes.", mFilePath, length);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public void RollbackForAppend(PlasticBinaryWriter writer)
        {
            try
            {
                writer.CloseFile();
                // The length field was never updated, so cutting the file back to it drops
                // everything written since AcquireBinaryWriterForAppend.
                TryFixFileLength(mFilePath);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public PlasticBinaryWriter AcquireBinaryWriterForReset()
        {
            // Starts a temporary file holding only a header, and the original stays untouched
            // until CommitForReset.
            EnterWriteLock();

            try
            {
                FileStream fileStream = new FileStream(mFilePath + EDIT_TMP_FILE_PATH_SUFIX,
                    FileMode.Create, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    PlasticBinaryWriter writer = new PlasticBinaryWriter(fileStream);
                    InitializeContent(writer, mFsVersion);
                    return writer;
                }
                catch
                {
                    fileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        public void CommitForReset(PlasticBinaryWriter writer, bool bFlushOnDisk)
        {
            try
            {
                // The temporary file gets its length and is closed before the original is touched.
                // bFlushOnDisk also asks the OS to write it to disk first.
                long length = CommitNewData(
                    writer, mLastWriteTimestamp, bFlushOnDisk);

                // A missing original is allowed, and the temporary file then simply takes its
                // name.
                if (File.Exists(mFilePath))
                    File.Delete(mFilePath);

                File.Move(mFilePath + EDIT_TMP_FILE_PATH_SUFIX, mFilePath);

                mLog.DebugFormat("Commit reset for '{0}'. Length {1} bytes.",
                    mFilePath, length);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public void RollbackForReset(PlasticBinaryWriter writer)
        {
            try
            {
                writer.CloseFile();
                // Only the temporary file was written, so deleting it undoes the reset.
                File.Delete(mFilePath + EDIT_TMP_FILE_PATH_SUFIX);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        /// <summary>
        /// Holds a Reader over the original file, left at offset 10, along with its stored Length
        /// and a Writer over the new temporary file. The caller owns these until CommitEdition or
        /// RollbackEdition.
        /// </summary>
        public class EditionInfo
        {
            public long Length;
            public PlasticBinaryReader Reader;
            public PlasticBinaryWriter Writer;
        };

        public EditionInfo AcquireInfoForEdition()
        {
            EnterWriteLock();

            try
            {
                // Both the original and the temporary file are opened with FileShare.None, so no
                // other handle can open either while the edition is in progress.
                FileStream mainFileStream = new FileStream(mFilePath,
                    FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    EditionInfo info = new EditionInfo();
                    info.Reader = new PlasticBinaryReader(mainFileStream);

                    CheckIsValidFsVersion(info.Reader, mFilePath,
                        mFsVersion, mbUseMultiInstanceLock);

                    info.Length = GetLength(info.Reader);

                    CheckIsValidFileSize(mFilePath, mainFileStream.Length, info.Length);

                    // Trailing bytes past the stored length are trimmed from the original before
                    // the caller starts copying from it.
                    if (mainFileStream.Length != info.Length)
                        TryFixFileLength(mainFileStream, info.Length);

                    FileStream editionFS = new FileStream(mFilePath + EDIT_TMP_FILE_PATH_SUFIX,
                        FileMode.Create, FileAccess.ReadWrite, FileShare.None);

                    try
                    {
                        info.Writer = new PlasticBinaryWriter(editionFS);
                        InitializeContent(info.Writer, mFsVersion);

                        mLog.DebugFormat("File '{0}' opened for edition. Length: {1} bytes",
                            mFilePath, mainFileStream.Length);

                        return info;
                    }
                    catch
                    {
                        editionFS.Close();
                        throw;
                    }
                }
                catch
                {
                    mainFileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        public void CommitEdition(EditionInfo info)
        {
            try
            {
                // The reader is closed first so the original can be deleted, and the committed
                // temporary file then takes its name.
                info.Reader.Close();

                long length = CommitNewData(info.Writer, mLastWriteTimestamp, false);

                File.Delete(mFilePath);

                File.Move(mFilePath + EDIT_TMP_FILE_PATH_SUFIX, mFilePath);

                mLog.DebugFormat("Commit edition for '{0}'. Length {1} bytes.",
                    mFilePath, length);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public void RollbackEdition(EditionInfo info)
        {
            try
            {
                // Both files are closed before the temporary one is deleted; the original keeps
                // its content because it was only read.
                info.Reader.Close();
                info.Writer.CloseFile();
                File.Delete(mFilePath + EDIT_TMP_FILE_PATH_SUFIX);
            }
            finally
            {
                ExitWriteLock();
            }
        }

        public long GetLengthForTesting()
        {
            EnterReadLock();

            try
            {
                FileStream fs = BuildFileStreamToRead(mFilePath);
                PlasticBinaryReader reader = new PlasticBinaryReader(fs);

                try
                {
                    return GetLength(reader);
                }
                finally
                {
                    reader.Close();
                }
            }
            finally
            {
                ExitReadLock();
            }
        }

        internal PlasticBinaryReader AcquireBinaryReaderForUpgrade(out long length)
        {
            // Unlike AcquireBinaryReader, this skips the version and size checks, so files in
            // older formats can still be opened; release with ReleaseReader.
            EnterReadLock();

            try
            {
                FileStream fileStream = BuildFileStreamToRead(mFilePath);
                PlasticBinaryReader reader = new PlasticBinaryReader(fileStream);

                try
                {
                    length = GetLength(reader);
                    return reader;
                }
                catch
                {
                    reader.Close();
                    throw;
                }
            }
            catch
            {
                ExitReadLock();
                throw;
            }
        }

        internal DateTime GetLastWriteUtcTime()
        {
            // With no timestamp file, which is single-instance mode, the current time is returned.
            if (mLastWriteTimestamp == null)
                return DateTime.UtcNow;

            return mLastWriteTimestamp.Read();
        }

        internal PlasticBinaryWriter AcquireBinaryWriterForEditFixedLengthFields()
        {
            // The writer edits the original in place, and no length is rewritten when it is
            // released, so the stored length stays as it was.
            EnterWriteLock();

            try
            {
                FileStream fileStream = new FileStream(mFilePath,
                    FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                try
                {
                    CheckIsValidFsVersionOnWriter(fileStream, mFilePath, mFsVersion, mbUseMultiInstanceLock);

                    long length = GetLengthOnWriter(fileStream);

                    if (length != fileStream.Length)
                        TryFixFileLength(fileStream, length);

                    return new PlasticBinaryWriter(fileStream);
                }
                catch
                {
                    fileStream.Close();
                    throw;
                }
            }
            catch
            {
                ExitWriteLock();
                throw;
            }
        }

        void EnterWriteLock()
        {
            // The in-process lock comes first, then the file mutex; ExitWriteLock undoes them in
            // reverse.
            mLock.EnterWriteLock();

            if (!mbUseMultiInstanceLock)
                return;

            mFileLock.WaitOne();
        }

        void ExitWriteLock()
        {
            if (mbUseMultiInstanceLock)
                mFileLock.Release();

            mLock.ExitWriteLock();
        }

        static long CommitNewData(PlasticBinaryWriter writer, FileTimestamp lastWrite, 
            bool bFlushOnDisk)
        {
            writer.Flush();

            // The writer's current position becomes the stored length. Example: a 10-byte header
            // plus 30 data bytes leaves the position at 40, so 40 is written at offset 2.
            long length = writer.Position;
            writer.Seek(LENGTH_OFFSET, SeekOrigin.Begin);
            writer.WriteInt64(length);

            Flush(writer, bFlushOnDisk);

            // The writer is closed here, so callers must not use it after a commit.
            writer.CloseFile();

            // The timestamp file is only written in multi-instance mode, after the data file is
            // closed.
            if (lastWrite != null)
                lastWrite.Write(DateTime.UtcNow);

            return length;
        }

        static void Flush(PlasticBinaryWriter writer, bool bFlushOnDisk)
        {
            if (!bFlushOnDisk)
            {
                writer.Flush();
                return;
            }

            // With bFlushOnDisk and a FileStream underneath, Flush(true) also flushes OS buffers
            // to disk. A failure is logged and falls back to a normal flush instead of throwing.
            FileStream fs = writer.GetInnerStream() as FileStream;

            if (fs == null)
            {
                writer.Flush();
                return;
            }

            try
            {
                fs.Flush(bFlushOnDisk);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Flush on disk {0} failed. Error: {1}",
                    fs.Name, ex.Message);

                writer.Flush();
            }
        }

        static void TryFixFileLength(string filePath)
        {
            // Opens the file again to read its stored length, then cuts the file down to it.
            FileStream stream = new FileStream(filePath, FileMode.Open,
                System.IO.FileAccess.ReadWrite, FileShare.None);

            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                TryFixFileLength(stream, GetLength(reader));
            }
            finally
            {
                reader.Close();
            }
        }

        static void TryFixFileLength(FileStream stream, long length)
        {
            try
            {
                // A failed resize is only logged, and CheckIsValidFileSize accepts the leftover
                // tail on later opens.
                stream.SetLength(length);
                mLog.DebugFormat("The size of the file '{0}' is reduced to {1} bytes.",
                    stream.Name, length);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("The length cannot be fixed for {0}. Error:{1}",
                    stream.Name, ex.Message);
            }
        }

        static void InitializeContent(PlasticBinaryWriter writer, short fsVersion)
        {
            FsVersion.Write(writer, fsVersion);

            // A length of DATA_OFFSET, that is 10, marks a file with no data yet.
            writer.WriteInt64(DATA_OFFSET);
        }

        static long GetLengthOnWriter(FileStream stream)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);

            try
            {
                return GetLength(reader);
            }
            finally
            {
                // The stream is still used by the caller afterwards, so the reader is closed with
                // Close(true) rather than Close().
                reader.Close(true);
            }
        }

        static long GetLength(PlasticBinaryReader reader)
        {
            // Reading the 8-byte length from offset 2 leaves the reader at offset 10, the start of
            // data.
            reader.Seek(LENGTH_OFFSET, SeekOrigin.Begin);
            return reader.ReadInt64();
        }

        static FileStream BuildFileStreamToRead(string path)
        {
            FileStream fileStream = new FileStream(path,
                FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);

            return fileStream;
        }

        static void CheckIsValidFileSize(string filePath, long diskSize, long contentLength)
        {
            // Example: a size of 150 with a length of 120 logs and passes, while a size of 100
            // with a length of 120 logs an error and throws.
            if (contentLength == diskSize)
                return;

            if (contentLength < diskSize)
            {
                mLog.DebugFormat(
                    "The file '{0}' contains unused content. Its size {1} bytes is bigger that its " +
                    "content length {2} bytes.",
                    filePath, diskSize, contentLength);

                return;
            }

            mLog.ErrorFormat(
                "The length of the file '{0}' is not valid. The length {1} bytes is bigger than its " +
                "size {2} bytes. The file cannot be opened.",
                filePath, contentLength, diskSize);

            throw new Exception(string.Format(
                "The content of '{0}' is not valid. Please contact " +
                "support@helpdesk.example for assistance.", filePath));
        }

        static void CheckIsValidFsVersionOnWriter(FileStream stream, string filePath, short fsVersion, bool bIsMultiInstance)
        {
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            try
            {
                CheckIsValidFsVersion(reader, filePath, fsVersion, bIsMultiInstance);
            }
            finally
            {
                // As in GetLengthOnWriter, the stream stays in use by the caller, so the reader is
                // closed with Close(true).
                reader.Close(true);
            }
        }

        static void CheckIsValidFsVersion(PlasticBinaryReader reader, string filePath, short fsVersion, bool bIsMultiInstance)
        {
            short currentVersion = FsVersion.Read(reader);
            // A stored version of -1 counts as version 1 when version 1 is expected; any other
            // value goes to CheckFileVersion.Check as read, together with the multi-instance flag.
            if (currentVersion == -1 && fsVersion == 1)
                currentVersion = fsVersion;

            CheckFileVersion.Check(filePath, currentVersion, fsVersion, bIsMultiInstance);
        }

        readonly string mFilePath;
        readonly bool mbUseMultiInstanceLock;
        /// <summary>
        /// Cross-process lock, which is null unless a lock file was given.
        /// </summary>
        readonly FileMutex mFileLock;
        /// <summary>
        /// Null in single-instance mode; CommitNewData and GetLastWriteUtcTime both check for that.
        /// </summary>
        readonly FileTimestamp mLastWriteTimestamp;
        readonly short mFsVersion;

        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
