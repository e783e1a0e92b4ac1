/*
 * Passes bytes from a writing thread to a reading thread through a growable circular buffer in
 * memory. mStart is the index of the oldest unread byte and mLength the number of unread bytes, so
 * data may wrap past the array's end. Write and Read take the same lock and wake each other with
 * PulseAll. SetEndOfStream is what lets a waiting reader return 0 once the buffer is drained.
 * Without that call, a read on an empty stream waits.
 */
using System;
using System.IO;
using System.Threading;

namespace Codice.Utils
{
    /// <summary>
    /// A pipe in memory: one thread writes, another reads. A read waits until there is data or
    /// SetEndOfStream has been called; after the end, once the data is drained, reads give 0.
    /// </summary>
    internal class BlockingStream : Stream
    {
        internal void SetEndOfStream()
        {
            lock (mLock)
            {
                mbEndOfStream = true;
                // Wakes any reader blocked on an empty buffer, so it can see the end flag and
                // return 0.
                Monitor.PulseAll(mLock);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (mLock)
            {
                // Growing first guarantees that all count bytes fit, so the two copies below never
                // overwrite unread data.
                EnsureCapacity(mLength + count);
                int tail = (mStart + mLength) % mBuffer.Length;
                // Splits the copy at the array's end, for example with 4096 bytes, mStart 4000 and
                // mLength 50, the tail is 4050 and a 100-byte write puts 46 bytes at the end and
                // 54 at index 0.
                int firstPart = Math.Min(count, mBuffer.Length - tail);
                Buffer.BlockCopy(buffer, offset, mBuffer, tail, firstPart);
                Buffer.BlockCopy(buffer, offset + firstPart, mBuffer, 0, count - firstPart);
                mLength += count;
                Monitor.PulseAll(mLock);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (mLock)
            {
                // The loop rechecks after every wake-up, because PulseAll wakes every waiter, not
                // just the one the data is for.
                while (mLength == 0 && !mbEndOfStream)
                    Monitor.Wait(mLock);

                int read = Math.Min(count, mLength);
                int firstPart = Math.Min(read, mBuffer.Length - mStart);
                Buffer.BlockCopy(mBuffer, mStart, buffer, offset, firstPart);
                Buffer.BlockCopy(mBuffer, 0, buffer, offset + firstPart, read - firstPart);
                // Once the buffer is drained, mStart goes back to 0, so the next write starts at
                // the beginning without wrapping.
                mStart = mLength == read ? 0 : (mStart + read) % mBuffer.Length;
                mLength -= read;
                return read;
            }
        }

        void EnsureCapacity(int size)
        {
            if (size <= mBuffer.Length)
                return;

            // Grows to at least double, for example 4096 to 8192 for a 5000-byte need, so repeated
            // small writes do not reallocate each time.
            byte[] newBuffer = new byte[Math.Max(size, mBuffer.Length * 2)];
            int firstPart = Math.Min(mLength, mBuffer.Length - mStart);
            Buffer.BlockCopy(mBuffer, mStart, newBuffer, 0, firstPart);
            Buffer.BlockCopy(mBuffer, 0, newBuffer, firstPart, mLength - firstPart);
            mBuffer = newBuffer;
            // The copies above straighten the wrapped data to start at index 0, which is why
            // mStart is reset here.
            mStart = 0;
        }

        public override void Flush() { }

        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return true; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        readonly object mLock = new object();
        byte[] mBuffer = new byte[4096];
        int mStart;
        int mLength;
        bool mbEndOfStream;
    }
}
