/*
 * Provides the shared helpers for storage files kept as memory-mapped files with a 10-byte header:
 * a short format version at offset 0 and a long content length at offset 2, with records starting
 * at offset 10. Build chooses a file implementation from the JetMode, and Create writes a new file
 * together with its header. The pointer helpers read and write those header fields through a raw
 * pointer taken from a view accessor. Callers such as StandardPerfMemoryMappedFile chain
 * BuildOsMemoryMappedFile, CreateViewAccessor and GetAccessPointer, and later must release the
 * pointer and dispose the view and the map in the reverse order.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

using Mono.Unix;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

namespace DatalayerFs
{
    public static class MemoryMappedStorageFile
    {
        /// <summary>
        /// Mapped capacity of a newly created file, 65536 bytes.
        /// </summary>
        const long INITIAL_SIZE = 64 * 1024;
        /// <summary>
        /// Step that GetSize adds repeatedly, 524288 bytes each time, until the file is big enough
        /// for the requested content.
        /// </summary>
        const long GROWTH_SIZE = 512 * 1024;

        //  Offset 0: version (short)
        //  Offset 2: length (long)
        //  Offset 10 (DataOffset): start of our data
        internal const int LENGTH_OFFSET = 2;
        /// <summary>
        /// A header length equal to DataOffset means the file holds no records; Create writes
        /// exactly this value.
        /// </summary>
        public const int DataOffset = 10;

        /// <summary>
        /// Format versions written in the header; reviews and review comments are at version 2.
        /// </summary>
        public const short DATA_FORMAT_VERSION = 1;
        public const short DATA_FORMAT_VERSION_2 = 2;


        /// <summary>
        /// High-performance mode returns a HighPerfMemoryMappedFile that is opened right away.
        /// Every other mode goes through BuildStandard, where MultiInstance selects the variant
        /// backed by edition, last-write and lock control files.
        /// </summary>
        public static IMemoryMappedStorageFile Build(
            string path,
            short fsVersion,
            int structSize,
            JetMode mode,
            ShareFolder shareFolder)
        {
            if (mode == JetMode.HighPerformance)
            {
                HighPerfMemoryMappedFile result = new HighPerfMemoryMappedFile(
                    path,
                    fsVersion,
                    structSize);

                result.Open(0);

                return result;
            }

            return BuildStandard(
                path,
                fsVersion,
                structSize,
                mode == JetMode.MultiInstance,
                shareFolder);
        }

        public static void Create(string path, short fsVersion)
        {
            Create(path, fsVersion, INITIAL_SIZE);
        }

        /// <summary>
        /// Outside multi-instance mode shareFolder is never read. In multi-instance mode the paths
        /// of the three control files are derived from the storage file's path.
        /// </summary>
        internal static StandardPerfMemoryMappedFile BuildStandard(
            string path,
            short fsVersion,
            int structSize,
            bool bIsMultInstance,
            ShareFolder shareFolder)
        {
            if (!bIsMultInstance)
                return StandardPerfMemoryMappedFile.Build(
                    path,
                    fsVersion,
                    structSize);

            return StandardPerfMemoryMappedFile.BuildForMultiInstance(
                path,
                fsVersion,
                structSize,
                shareFolder.GetEditionControlPathFromJetFilePath(path),
                shareFolder.GetLastWriteControlPathFromJetFilePath(path),
                shareFolder.GetLockPathFromJetFilePath(path));
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, and initialSize becomes its mapped capacity.
        /// The header gets the given version and the length DataOffset, so the new file reads as
        /// empty.
        /// </summary>
        internal static void Create(string path, short fsVersion, long initialSize)
        {
            // If parent directory doesn't exist create it
            string parentDirectory = Path.GetDirectoryName(path);

            if (!Directory.Exists(parentDirectory))
                Directory.CreateDirectory(parentDirectory);

            using (MemoryMappedFile mappedFile = BuildOsMemoryMappedFile(
                path,
                initialSize,
                FileMode.Create))
            {
                // With no offset or size given, the view covers the whole file from byte 0.
                MemoryMappedViewAccessor view = mappedFile.CreateViewAccessor();

                try
                {
                    view.Write(0, fsVersion);
                    // DataOffset is an int, so only four bytes are written here. GetLength reads
                    // the field as a long, and depends on the other four bytes being zero in the
                    // freshly created file.
                    view.Write(LENGTH_OFFSET, DataOffset);
                }
                finally
                {
                    view.Dispose();
                }
            }
        }

        /// <summary>
        /// A failure to set the timestamp is logged and swallowed, so a write that already
        /// succeeded is not reported as a failure.
        /// </summary>
        internal static void UpdateWriteTimestamp(
            string filePath,
            DateTime utcDate)
        {
            // NOTE - "lastwrite" is used on the Client to detect database changes!
            //  That's why we basically do a "touch" on the file. This is the
            //  way we encapsulate access to JET, so this is the best place to
            //  detect common access to JET. If we want to change this in the
            //  future, we'll need to modify all clients to look for something
            //  else.
            try
            {
                File.SetLastWriteTimeUtc(filePath, utcDate);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to update timestamp of file " +
                    "'{0}' to {1:s}: {2}", filePath, utcDate, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// A null map name gives an unnamed mapping, and size is the mapping's capacity. When
        /// leaveOpen is false, disposing the map also closes the stream.
        /// </summary>
        internal static MemoryMappedFile CreateMemoryMappedFileFromStream(
            FileStream stream,
            long size,
            bool leaveOpen)
        {
            return MemoryMappedFile.CreateFromFile(
                stream,
                null,
                size,
                MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None,
                leaveOpen);
        }

        /// <summary>
        /// A size of 0 maps the file at its current length, and a larger size grows the file to
        /// that capacity. On Windows the file is opened through a FileStream with
        /// FileShare.ReadWrite, so other handles can still read and write it, and the stream then
        /// belongs to the returned map.
        /// </summary>
        internal static MemoryMappedFile BuildOsMemoryMappedFile(
            string path,
            long size,
            FileMode mode)
        {
            if (!PlatformIdentifier.IsWindows())
            {
                try
                {
                    return MemoryMappedFile.CreateFromFile(
                        path,
                        mode,
                        null,
                        size,
                        MemoryMappedFileAccess.ReadWrite);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error trying to open memory mapped file: {0}. {1}",
                        path,
                        ex.Message);

                    throw;
                }
            }

            FileStream stream =
                new FileStream(
                    path,
                    mode,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite);

            try
            {
                return CreateMemoryMappedFileFromStream(stream, size, false);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error trying to open memory mapped file from stream: {0}. {1}",
                    path,
                    ex.Message);

                // The stream is closed here only when mapping fails; on success the map owns it
                // and closes it on dispose.
                stream.Close();
                throw;
            }
        }

        /// <summary>
        /// On non-Windows systems a symbolic link is followed one level. Its target is combined
        /// with the link's directory, and Path.Combine returns an absolute target unchanged. The
        /// size of that target file is returned.
        /// </summary>
        internal static long GetFileSize(string path)
        {
            if (!PlatformIdentifier.IsWindows() &&
                UnixFileSystemInfo.GetFileSystemEntry(path).IsSymbolicLink)
            {
                UnixSymbolicLinkInfo symlink = new UnixSymbolicLinkInfo(path);
                return new FileInfo(Path.Combine(
                    Path.GetDirectoryName(path), symlink.ContentsPath)).Length;
            }

            return new FileInfo(path).Length;
        }

        /// <summary>
        /// Returns fileSize unchanged if it already covers neededSize, otherwise adds 512 KB steps
        /// until it does. Example: fileSize 65536 and neededSize 600000 give 589824, which is still
        /// too small, so the result is 1114112.
        /// </summary>
        internal static long GetSize(long neededSize, long fileSize)
        {
            long result = fileSize;

            for (; result < neededSize; result += GROWTH_SIZE) { }

            return result;
        }

        /// <summary>
        /// A stored length of zero or less, as in a header that was never set, is reported as
        /// DataOffset (10), meaning there are no records.
        /// </summary>
        internal static unsafe long GetLength(byte* ptr)
        {
            long length = Convert.ToInt64(*(long*)(ptr + MemoryMappedStorageFile.LENGTH_OFFSET));
            if (length > 0)
                return length;
            return MemoryMappedStorageFile.DataOffset;
        }

        /// <summary>
        /// Overwrites all eight bytes of the length field; the pointer must cover the start of the
        /// file.
        /// </summary>
        internal static unsafe void SetLength(byte* ptr, long newLength)
        {
            long* pLength = (long*)(ptr + MemoryMappedStorageFile.LENGTH_OFFSET);

            *pLength = newLength;
        }

        /// <summary>
        /// Maps the existing file at its current size only to read the version. The pointer is
        /// released before the view is disposed, and the using block then disposes the map.
        /// </summary>
        internal static unsafe short GetFileVersion(string path)
        {
            using (MemoryMappedFile mappedFile = BuildOsMemoryMappedFile(
                path, 0, FileMode.Open))
            {
                MemoryMappedViewAccessor view = CreateViewAccessor(mappedFile);

                try
                {
                    return GetVersion(GetAccessPointer(view));
                }
                finally
                {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                    view.Dispose();
                }
            }
        }

        internal static unsafe short GetVersion(byte* ptr)
        {
            return *(short*)(ptr + 0);
        }

        static unsafe void SetVersion(byte* ptr, short version)
        {
            *(short*)(ptr + 0) = version;
        }

        internal static void Flush(MemoryMappedViewAccessor accessor)
        {
            accessor.Flush();
        }

        internal static MemoryMappedViewAccessor CreateViewAccessor(
            MemoryMappedFile memoryMappedFile)
        {
            return memoryMappedFile.CreateViewAccessor();
        }

        /// <summary>
        /// AcquirePointer adds a reference to the view handle. Each call must be matched by
        /// ReleasePointer before the view is disposed, as CloseFile and GetFileVersion do.
        /// </summary>
        internal static unsafe byte* GetAccessPointer(MemoryMappedViewAccessor view)
        {
            byte* result = null;

            view.SafeMemoryMappedViewHandle.AcquirePointer(ref result);

            return result;
        }

        /// <summary>
        /// The header is rewritten only when it reads -1 and the caller supports version 1. Any
        /// other mismatch is left as it is for the version check that follows.
        /// </summary>
        internal static unsafe void TryToFixUninitialisedVersion(
            byte* versionPtr, short supported)
        {
            // Old lock files were not initialised
            if (GetVersion(versionPtr) == -1 && supported == 1)
                SetVersion(versionPtr, 1);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
