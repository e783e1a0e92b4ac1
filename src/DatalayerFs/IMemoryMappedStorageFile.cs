/*
 * Gives raw pointer access to a storage file in read, append and edit modes. Append takes a size
 * and returns the write offset, and its release takes the number of bytes actually written.
 */
using System;

namespace DatalayerFs
{
    public interface IMemoryMappedStorageFile
    {
        unsafe byte* AcquireReadPointer(out Int64 length);

        unsafe byte* AcquireAppendPointer(
            Int64 sizeToWrite, out Int64 writeOffset);

        unsafe byte* AcquireEditPointer(out Int64 length);
        unsafe byte* AcquireEditPointer();

        void ReleaseAppendPointer(Int64 writtenSize);

        void ReleaseEditPointer();

        void ReleaseReadPointer();

        void Truncate(Int64 newSize);

        void Close();

        string FilePath { get; }

        // Diagnostics and Unit Tests
        Int64 GetLengthForTesting();

        short GetFsVersion();
    }
}
