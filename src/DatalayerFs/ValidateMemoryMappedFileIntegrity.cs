/*
 * Checks a storage file's header length for corruption. It compares the length read at open with
 * the header at release, and checks that content lengths and append sizes are whole multiples of
 * the record size. A failed length check sets an in-memory flag and creates a marker file at the
 * path plus ".corrupted". Once that marker exists, CheckExistCorruptedFile makes every later open
 * fail. A record size of -1 turns off the multiple-of-record-size checks.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace DatalayerFs
{
    class ValidateMemoryMappedFileIntegrity
    {
        internal ValidateMemoryMappedFileIntegrity(string filePath, int structSize)
        {
            mFilePath = filePath;
            mCorruptedFilePath = filePath + ".corrupted";
            mStructSize = structSize;
        }

        /// <summary>
        /// Reads only the in-memory flag, which SetAsCorrupted sets even when the marker file
        /// cannot be created.
        /// </summary>
        internal void CheckIsCorrupted()
        {
            if (!mbIsCorrupted)
                return;

            throw BuildNotValidFileContentError(mFilePath);
        }

        internal void CheckExistCorruptedFile()
        {
            // The lock is on this instance's own concatenated marker path, so it only orders calls
            // made through the same instance.
            lock (mCorruptedFilePath)
            {
                if (!File.Exists(mCorruptedFilePath))
                    return;

                throw BuildNotValidFileContentError(mFilePath);
            }
        }

        /// <summary>
        /// A null pointer, meaning nothing is mapped, skips the check.
        /// </summary>
        internal unsafe void EnsureLengthIsNotChangedInPtr(long lengthInMemory, byte* ptr)
        {
            if (ptr == (byte*)IntPtr.Zero)
                return;

            EnsureLengthIsNotChangedInPtr(
                lengthInMemory,
                MemoryMappedStorageFile.GetLength(ptr));
        }

        /// <summary>
        /// A recorded length of 0 means no length was captured at open, so there is nothing to
        /// compare.
        /// </summary>
        internal void EnsureLengthIsNotChangedInPtr(long lengthInMemory, long mmfLength)
        {
            if (lengthInMemory == 0)
                return;

            if (lengthInMemory == mmfLength)
                return;

            mLog.ErrorFormat(
                "The length of the memory mapped file '{0}' is wrongly edited. The expected " +
                "length is {1} and the stored length on the content is {2}. StackTrace: {3}",
                mFilePath,
                lengthInMemory,
                mmfLength,
                Environment.StackTrace);

            SetAsCorrupted();

            throw BuildNotValidFileContentError(mFilePath);
        }

        /// <summary>
        /// Both conditions are checked and logged before failing, so one failure can report both
        /// problems. Example: with 52-byte records a length of 114 passes (104 is two records), but
        /// 100 fails because 90 is not a multiple of 52.
        /// </summary>
        internal void EnsureValidLengthForOpen(long lengthInMemory, long totalDiskSize)
        {
            bool isValid = true;
            if (!IsValidSizeForStruct(lengthInMemory - MemoryMappedStorageFile.DataOffset, mStructSize))
            {
                mLog.ErrorFormat(
                    "The length {0} of the file '{1}' is not valid.", lengthInMemory, mFilePath);
                isValid = false;
            }

            if (lengthInMemory > totalDiskSize)
            {
                mLog.ErrorFormat(
                    "The length of the file '{0}' is not valid. The length {1} bytes is bigger than its size {2} bytes. The file cannot be opened.",
                    mFilePath, lengthInMemory, totalDiskSize);
                isValid = false;
            }

            if (isValid)
                return;

            SetAsCorrupted();

            throw BuildNotValidFileContentError(mFilePath);
        }

        /// <summary>
        /// A bad append size throws without marking the file corrupted, because the header has not
        /// been changed yet.
        /// </summary>
        internal void EnsureValidWrittenSize(long writtenSize)
        {
            if (IsValidSizeForStruct(writtenSize, mStructSize))
                return;

            mLog.ErrorFormat(
                "The size to write {0} is not valid for '{1}'. StackTrace:{2}",
                writtenSize,
                mFilePath,
                Environment.StackTrace);

            throw new Exception(string.Format(
                "The write operation cannot be done on '{0}'. " +
                "Please contact support@vendor.example for assistance.",
                mFilePath));
        }

        /// <summary>
        /// The flag is set before the marker is created. A failure to create the marker is only
        /// logged, so later opens by other instances still succeed.
        /// </summary>
        void SetAsCorrupted()
        {
            mbIsCorrupted = true;
            try
            {
                lock(mCorruptedFilePath)
                {
                    if (File.Exists(mCorruptedFilePath))
                        return;

                    File.Create(mCorruptedFilePath).Dispose();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Corrupted file flag cannot be created. Error:{0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        static Exception BuildNotValidFileContentError(string filePath)
        {
            return new Exception(string.Format(
                "The content of '{0}' is not valid. " +
                "Please contact support@vendor.example for assistance.",
                filePath));
        }

        /// <summary>
        /// A record size of -1 accepts any size; otherwise the size must divide evenly, and 0 bytes
        /// always passes.
        /// </summary>
        static bool IsValidSizeForStruct(long writtenSize, int structSize)
        {
            return structSize == -1 || writtenSize % structSize == 0;
        }

        volatile bool mbIsCorrupted;

        readonly int mStructSize;
        readonly string mFilePath;
        readonly string mCorruptedFilePath;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
