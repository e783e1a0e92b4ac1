/*
 * Buffers reads and writes over another stream with a single shared byte array, and adds fast
 * fixed-width reads and writes used by serialization. The read window (mReadPos to mReadLen) and
 * pending writes (mWritePos) take turns in the same buffer. Before new bytes are read from the
 * underlying stream, pending writes are flushed. Before Write and WriteByte buffer data, the read
 * window is discarded, which needs a seekable stream if unread bytes remain. The buffer can come
 * from a FlexibleBufferPool, be released and taken back while idle, and is returned to the pool on
 * Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Codice.CM.Common.Serialization;
using Codice.Utils.Buffers;

namespace PlasticPipe
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class PlasticBufferedStream : Stream
    {
        Stream mUnderlyingStream;
        /// <summary>
        /// Shared read and write storage. It is null after EnsureBufferReleased or Dispose, and
        /// Write may replace it with a larger array, capped at MaxShadowBufferSize.
        /// </summary>
        byte[] mBuffer;
        readonly int mBufferSize = 0;

        /// <summary>
        /// Unread buffered data lies in mBuffer[mReadPos..mReadLen). The two are equal when the
        /// read window is empty.
        /// </summary>
        int mReadPos;
        int mReadLen;
        /// <summary>
        /// Count of pending bytes at the start of mBuffer that have not yet been written to the
        /// underlying stream.
        /// </summary>
        int mWritePos;

        /// <summary>
        /// Only Read checks this. ReadByte and the typed reads still fill the buffer.
        /// </summary>
        bool mBufferingStopped = false;

        /// <summary>
        /// Null for streams made by CreateForTesting, which makes the allocate and release methods
        /// do nothing.
        /// </summary>
        readonly FlexibleBufferPool mBufferPool;

        public static PlasticBufferedStream WithBufferPool(
            Stream stream, FlexibleBufferPool pool, int bufferSize)
        {
            // The buffer is taken from the pool here. Dispose or EnsureBufferReleased gives it
            // back.
            byte[] buffer = pool.TakeBuffer(bufferSize, 100);

            PlasticBufferedStream result = new PlasticBufferedStream(
                stream, buffer, bufferSize, pool);

            return result;
        }

        public static PlasticBufferedStream CreateForTesting(
            Stream stream, int bufferSize)
        {
            return new PlasticBufferedStream(
                stream, new byte[bufferSize], bufferSize, null);
        }

        private PlasticBufferedStream(
            Stream stream, byte[] buffer, int bufferSize, FlexibleBufferPool pool)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");
            if (bufferSize <= 0)
                throw new ArgumentOutOfRangeException(
                    "bufferSize",
                    "ArgumentOutOfRange_MustBePositive",
                    "bufferSize"
                );

            mBuffer = buffer;
            mBufferSize = bufferSize;

            mUnderlyingStream = stream;
            mBufferPool = pool;

            // A stream that can neither read nor write is treated as already closed.
            if (!mUnderlyingStream.CanRead && !mUnderlyingStream.CanWrite)
                throw new IOException("Stream is closed");
        }

        /// <summary>
        /// After this, a Read that the buffer cannot fully satisfy goes straight to the underlying
        /// stream instead of refilling the buffer.
        /// </summary>
        public void StopBuffering()
        {
            mBufferingStopped = true;
        }

        public void StartBuffering()
        {
            mBufferingStopped = false;
        }

        public bool IsBufferingStopped()
        {
            return mBufferingStopped;
        }

        // How many bytes left in buffer
        public int GetBufferedBytesLeftToRead()
        {
            return mReadLen - mReadPos;
        }

        /// <summary>
        /// Takes a buffer back from the pool after EnsureBufferReleased. Any read or write needs
        /// this call first, because mBuffer is null in between.
        /// </summary>
        public void EnsureBufferAllocated()
        {
            if (mBufferPool == null)
                return;

            if (mBuffer != null)
                return;

            mBuffer = mBufferPool.TakeBuffer(mBufferSize, 100);
        }

        /// <summary>
        /// Returns the buffer to the pool while the stream is idle. Pending writes or unread bytes
        /// still held in it are not flushed or kept.
        /// </summary>
        public void EnsureBufferReleased()
        {
            if (mBufferPool == null)
                return;

            if (mBuffer == null)
                return;

            mBufferPool.ReturnBuffer(mBuffer);
            mBuffer = null;
        }

        public override void Write(byte[] array, int offset, int count)
        {
            if (array == null)
                throw new ArgumentNullException("array", "ArgumentNull_Buffer");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", "ArgumentOutOfRange_NeedNonNegNum");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count", "ArgumentOutOfRange_NeedNonNegNum");
            if ((array.Length - offset) < count)
                throw new ArgumentException("Argument_InvalidOffLen");

            EnsureNotClosed();

            // No bytes are pending, so any read window must be discarded first, since writes reuse
            // the buffer from index 0.
            if (mWritePos == 0)
                ClearReadBufferBeforeWrite();

            int totalUserData = checked(mWritePos + count);
            // True when mWritePos + 2*count < 2*mBufferSize, which guarantees that whatever
            // overflows one full buffer fits in the next. For example, with size 100, pending 80
            // and count 50: 180 < 200, so 20 bytes fill the buffer, 100 bytes go out, and 30 bytes
            // stay pending.
            if (checked(totalUserData + count) < mBufferSize + mBufferSize) {
                WriteToBuffer(array, ref offset, ref count);

                if (mWritePos < mBufferSize)
                    return;

                mUnderlyingStream.Write(mBuffer, 0, mWritePos);
                mWritePos = 0;

                WriteToBuffer(array, ref offset, ref count);
                return;
            }

            // Otherwise, with size 100, pending 50 and count 100, the total of 150 is no more than
            // 200, so the pending bytes and the user bytes go out in one underlying Write from a
            // grown buffer.
            if (mWritePos > 0) {
                if (totalUserData <= mBufferSize + mBufferSize && totalUserData <= MaxShadowBufferSize) {
                    EnsureShadowBufferAllocated();
                    Buffer.BlockCopy(array, offset, mBuffer, mWritePos, count);
                    mUnderlyingStream.Write(mBuffer, 0, totalUserData);
                    mWritePos = 0;
                    return;
                }

                // The data is too large to combine, so the pending bytes go first and the user
                // data is then written directly, which keeps the order.
                mUnderlyingStream.Write(mBuffer, 0, mWritePos);
                mWritePos = 0;
            }

            mUnderlyingStream.Write(array, offset, count);
        }

        public override int Read([In, Out] byte[] array, int offset, int count)
        {
            if (array == null)
                throw new ArgumentNullException("array", "ArgumentNull_Buffer");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", "ArgumentOutOfRange_NeedNonNegNum");
            if (count < 0)
                throw new ArgumentOutOfRangeException("count", "ArgumentOutOfRange_NeedNonNegNum");
            if ((array.Length - offset) < count)
                throw new ArgumentException("Argument_InvalidOffLen");
            EnsureNotClosed();
            EnsureCanRead();

            // If this does not satisfy the whole request, the buffer is now fully consumed.
            int bytesFromBuffer = ReadFromBuffer(array, offset, count);

            // If not completely satisfied, we now have mReadPos == mReadLen, meaning the buffer is now empty

            if (bytesFromBuffer == count) // Satisfied from buffer
                return bytesFromBuffer;

            int alreadySatisfied = bytesFromBuffer;

            if (bytesFromBuffer > 0)
            {
                count -= bytesFromBuffer;
                offset += bytesFromBuffer;
            }

            // The read window is reset here, so the refill below and the direct reads start from
            // an empty buffer.
            mReadPos = mReadLen = 0;

            // Pending writes share the buffer and must reach the underlying stream before anything
            // new is read.
            if (mWritePos > 0)
                FlushWrite();

            if (count >= mBufferSize) {
                // If the requested read is larger than buffer size,
                // avoid the buffer and still use a single read:
                return mUnderlyingStream.Read(array, offset, count) + alreadySatisfied;
            }

            // Only the leftover count is read directly. Bytes already buffered were still served
            // above.
            if (mBufferingStopped)
            {
                return mUnderlyingStream.Read(array, offset, count) + alreadySatisfied;
            }

            // Fill that buffer!
            mReadLen = mUnderlyingStream.Read(mBuffer, 0, mBufferSize);

            // This is a single underlying Read, so the result may be less than count. If that read
            // returns 0, only alreadySatisfied is returned.
            bytesFromBuffer = ReadFromBuffer(array, offset, count);
            return bytesFromBuffer + alreadySatisfied;
        }

        public override int ReadByte()
        {
            EnsureNotClosed();
            EnsureCanRead();

            // Refills only when the read window is exhausted, flushing pending writes first. A
            // refill of 0 bytes makes the next check return -1.
            if (mReadPos == mReadLen)
            {
                if (mWritePos > 0)
                    FlushWrite();

                mReadLen = mUnderlyingStream.Read(mBuffer, 0, mBufferSize);
                mReadPos = 0;
            }

            if (mReadPos == mReadLen)
                return -1;

            int res = mBuffer[mReadPos++];
            return res;
        }

        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                try
                {
                    // Flush can throw, so the inner finally still closes the underlying stream,
                    // and the outer finally still returns the buffer and marks the stream closed.
                    if (disposing && mUnderlyingStream != null)
                    {
                        try {
                            if (!DontFlushInDisposeForTesting)
                                Flush();
                        } finally {
                            // Always close stream in case Flush() fails
                            mUnderlyingStream.Close();
                        }
                    }
                }
                finally
                {
                    if (mBuffer != null && mBufferPool != null)
                        mBufferPool.ReturnBuffer(mBuffer);

                    // A null underlying stream is what EnsureNotClosed and the Can* properties
                    // treat as closed.
                    mUnderlyingStream = null;
                    mBuffer = null;
                    base.Dispose(disposing);
                }
            }
        }

        public override void Flush()
        {
            EnsureNotClosed();

            // Pending writes take priority. Otherwise unread bytes are given back by seeking, and
            // if there are neither, the underlying stream is flushed and all positions are reset.
            if (mWritePos > 0)
            {
                FlushWrite();
            }
            else if (mReadPos < mReadLen)
            {
                // Read buffer left dirty
                if (mUnderlyingStream.CanSeek == false)
                    return;

                // Runs only on seekable streams. On a non-seekable stream the unread bytes stay
                // buffered so that they are not lost.
                FlushRead();

                if (mUnderlyingStream.CanWrite || mUnderlyingStream is PlasticBufferedStream)
                    mUnderlyingStream.Flush();
            }
            else
            {
                if (mUnderlyingStream.CanWrite || mUnderlyingStream is PlasticBufferedStream)
                    mUnderlyingStream.Flush();

                mWritePos = mReadPos = mReadLen = 0;
            }
        }

        private void FlushRead()
        {
            // Moves the underlying position back by the unread count so it matches the caller's
            // logical position. If 100 bytes were buffered and 30 consumed, it seeks -70.
            if (mReadPos - mReadLen != 0)
                mUnderlyingStream.Seek(mReadPos - mReadLen, SeekOrigin.Current);

            mReadPos = 0;
            mReadLen = 0;
        }

        private void ClearReadBufferBeforeWrite()
        {
            if (mReadPos == mReadLen)
            {
                mReadPos = mReadLen = 0;
                return;
            }

            // Unread bytes can be given up only by seeking back. Otherwise they would be lost when
            // the buffer is overwritten.
            if (!mUnderlyingStream.CanSeek)
                throw new NotSupportedException("NotSupported_CannotWriteToBufferedStreamIfReadBufferCannotBeFlushed");

            FlushRead();
        }

        private void FlushWrite()
        {
            if (mWritePos > 0)
            {
                mUnderlyingStream.Write(mBuffer, 0, mWritePos);
            }
            mWritePos = 0;
            // The underlying stream is flushed on every call, even when nothing was pending.
            mUnderlyingStream.Flush();
        }

        private int ReadFromBuffer(byte[] array, int offset, int count)
        {
            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
                return 0;

            // Only part of the read can be satisfied from buffer
            if (readbytes > count)
                readbytes = count;

            Buffer.BlockCopy(mBuffer, mReadPos, array, offset, readbytes);
            mReadPos += readbytes;

            return readbytes;
        }

        private void WriteToBuffer(byte[] array, ref int offset, ref int count)
        {
            // Copies only what fits and advances offset and count by ref, so the caller can write
            // the remainder after flushing.
            int writebytes = Math.Min(mBufferSize - mWritePos, count);
            if (writebytes <= 0)
                return;

            Buffer.BlockCopy(array, offset, mBuffer, mWritePos, writebytes);
            mWritePos += writebytes;
            count -= writebytes;
            offset += writebytes;
        }

        public override void WriteByte(byte value)
        {
            // The writability check and the read-window discard run only when a new batch of
            // writes starts.
            if (mWritePos == 0) {
                EnsureCanWrite();
                ClearReadBufferBeforeWrite();
            }

            // Flushes once mBufferSize - 1 bytes are pending, so this path buffers at most
            // mBufferSize - 1 bytes.
            if (mWritePos >= mBufferSize - 1) {
                FlushWrite();
            }

            mBuffer[mWritePos++] = value;
        }

        internal unsafe void WriteInt32(Int32 value)
        {
            // Unlike Write, this does not check for a closed stream or discard the read window.
            // The bytes go into mBuffer at mWritePos, and the flush leaves room for all 4.
            if (mWritePos >= mBufferSize - 4)
                FlushWrite();

            // Stores the value through a pointer in machine byte order. ReadInt32 reads it back
            // the same way.
            fixed (byte* byteBufferRef = &mBuffer[mWritePos])
            {
                int* ptrToBuffer = (int*)(byteBufferRef);
                *ptrToBuffer = value;
            }

            // When we are buffering, we don't want to flush a lot
            mWritePos += 4;
        }

        internal unsafe Int32 ReadInt32()
        {
            // There are three paths: an empty window is refilled with at least 4 bytes, 1 to 3
            // leftover bytes are joined with fresh bytes in a temporary array, and otherwise the
            // value is read in place.
            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
            {
                FillBufferForFastDeserialization(4);
            }
            else if (readbytes < 4)
            {
                byte[] tmpBuff = FillRemainingBytesAtEdge(4);

                fixed (byte* byteBuffer = tmpBuff)
                {
                    Int32* ptrToBuffer = (Int32*)(byteBuffer);
                    return *ptrToBuffer;
                }
            }

            fixed (byte* byteBuffer = &this.mBuffer[mReadPos])
            {
                Int32* ptrToBuffer = (Int32*)(byteBuffer);
                mReadPos += 4;
                return *ptrToBuffer;
            }
        }

        internal void WriteBool(bool value)
        {
            if (mWritePos >= mBufferSize - 1)
                FlushWrite();

            mBuffer[mWritePos++] = (value == true ) ? (byte)1 : (byte)0;
        }

        internal bool ReadBool()
        {
            // Pending writes are flushed here even when the read window already holds data, unlike
            // the multi-byte reads, which flush only when refilling.
            if (mWritePos > 0)
                FlushWrite();

            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
            {
                FillBufferForFastDeserialization(1);
            }

            return mBuffer[mReadPos++] == 1;
        }

        internal unsafe void WriteInt16(Int16 value)
        {
            if (mWritePos >= mBufferSize - 2)
                FlushWrite();

            fixed (byte* byteBufferRef = &mBuffer[mWritePos])
            {
                Int16* ptrToBuffer = (Int16*)(byteBufferRef);
                *ptrToBuffer = value;
            }

            // When we are buffering, we don't want to flush a lot
            mWritePos += 2;
        }

        /// <summary>
        /// Uses the same three paths as ReadInt32, with a width of 2 bytes.
        /// </summary>
        public unsafe Int16 ReadInt16()
        {
            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
            {
                FillBufferForFastDeserialization(2);
            }
            else if (readbytes < 2)
            {
                byte[] tmpBuff = FillRemainingBytesAtEdge(2);

                fixed (byte* byteBuffer = tmpBuff)
                {
                    Int16* ptrToBuffer = (Int16*)(byteBuffer);
                    return *ptrToBuffer;
                }
            }

            fixed (byte* byteBuffer = &this.mBuffer[mReadPos])
            {
                Int16* ptrToBuffer = (Int16*)(byteBuffer);
                mReadPos += 2;
                return *ptrToBuffer;
            }
        }

        internal unsafe void WriteUInt16(UInt16 value)
        {
            if (mWritePos >= mBufferSize - 2)
                FlushWrite();

            fixed (byte* byteBufferRef = &mBuffer[mWritePos])
            {
                UInt16* ptrToBuffer = (UInt16*)(byteBufferRef);
                *ptrToBuffer = value;
            }

            // When we are buffering, we don't want to flush a lot
            mWritePos += 2;
        }

        public unsafe UInt16 ReadUInt16()
        {
            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
            {
                FillBufferForFastDeserialization(2);
            }
            else if (readbytes < 2)
            {
                byte[] tmpBuff = FillRemainingBytesAtEdge(2);

                fixed (byte* byteBuffer = tmpBuff)
                {
                    UInt16* ptrToBuffer = (UInt16*)(byteBuffer);
                    return *ptrToBuffer;
                }
            }

            fixed (byte* byteBuffer = &this.mBuffer[mReadPos])
            {
                UInt16* ptrToBuffer = (UInt16*)(byteBuffer);
                mReadPos += 2;
                return *ptrToBuffer;
            }
        }

        internal unsafe void WriteUInt32(UInt32 value)
        {
            if (mWritePos >= mBufferSize - 4)
                FlushWrite();

            fixed (byte* byteBufferRef = &mBuffer[mWritePos])
            {
                UInt32* ptrToBuffer = (UInt32*)(byteBufferRef);
                *ptrToBuffer = value;
            }

            // When we are buffering, we don't want to flush a lot
            mWritePos += 4;
        }

        /// <summary>
        /// Uses the same three paths as ReadInt32. The bytes are read back as unsigned.
        /// </summary>
        public unsafe UInt32 ReadUInt32()
        {
            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
            {
                FillBufferForFastDeserialization(4);
            }
            else if (readbytes < 4)
            {
                byte[] tmpBuff = FillRemainingBytesAtEdge(4);

                fixed (byte* byteBuffer = tmpBuff)
                {
                    UInt32* ptrToBuffer = (UInt32*)(byteBuffer);
                    return *ptrToBuffer;
                }
            }

            fixed (byte* byteBuffer = &this.mBuffer[mReadPos])
            {
                UInt32* ptrToBuffer = (UInt32*)(byteBuffer);
                mReadPos += 4;
                return *ptrToBuffer;
            }
        }

        internal unsafe void WriteInt64(Int64 value)
        {
            if (mWritePos >= mBufferSize - 8)
                FlushWrite();

            fixed (byte* byteBufferRef = &mBuffer[mWritePos])
            {
                Int64* ptrToBuffer = (Int64*)(byteBufferRef);
                *ptrToBuffer = value;
            }

            // When we are buffering, we don't want to flush a lot
            mWritePos += 8;
        }

        /// <summary>
        /// Uses the same three paths with 8 bytes. For example, with 3 bytes left, those 3 are
        /// copied, the buffer is refilled with at least 5 more, and 5 are taken.
        /// </summary>
        public unsafe Int64 ReadInt64()
        {
            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
            {
                FillBufferForFastDeserialization(8);
            }
            else if (readbytes < 8)
            {
                byte[] tmpBuff = FillRemainingBytesAtEdge(8);

                fixed (byte* byteBuffer = tmpBuff)
                {
                    Int64* ptrToBuffer = (Int64*)(byteBuffer);
                    return *ptrToBuffer;
                }
            }

            fixed (byte* byteBuffer = &this.mBuffer[mReadPos])
            {
                Int64* ptrToBuffer = (Int64*)(byteBuffer);
                mReadPos += 8;
                return *ptrToBuffer;
            }
        }

        internal unsafe void WriteUInt64(UInt64 value)
        {
            if (mWritePos >= mBufferSize - 8)
                FlushWrite();

            fixed (byte* byteBufferRef = &mBuffer[mWritePos])
            {
                UInt64* ptrToBuffer = (UInt64*)(byteBufferRef);
                *ptrToBuffer = value;
            }

            // When we are buffering, we don't want to flush a lot
            mWritePos += 8;
        }

        public unsafe UInt64 ReadUInt64()
        {
            int readbytes = mReadLen - mReadPos;
            if (readbytes == 0)
            {
                FillBufferForFastDeserialization(8);
            }
            else if (readbytes < 8)
            {
                byte[] tmpBuff = FillRemainingBytesAtEdge(8);

                fixed (byte* byteBuffer = tmpBuff)
                {
                    UInt64* ptrToBuffer = (UInt64*)(byteBuffer);
                    return *ptrToBuffer;
                }
            }

            fixed (byte* byteBuffer = &this.mBuffer[mReadPos])
            {
                UInt64* ptrToBuffer = (UInt64*)(byteBuffer);
                mReadPos += 8;
                return *ptrToBuffer;
            }
        }

        /// <summary>
        /// len must be the byte count that encoding produces for s, because mWritePos advances by
        /// len and not by what GetBytes returns. After a flush, that count must fit in the buffer.
        /// </summary>
        internal void WriteString(System.Text.Encoding encoding, string s, int len)
        {
            if (mWritePos >= mBufferSize - len)
            {
                FlushWrite();
            }

            encoding.GetBytes(s, 0, s.Length, mBuffer, mWritePos);
            mWritePos += len;
        }

        /// <summary>
        /// Serves a value that straddles the end of the buffered data. The leftover bytes are
        /// copied out before the refill overwrites the buffer, and the rest then comes from the
        /// start of the new data.
        /// </summary>
        byte[] FillRemainingBytesAtEdge(int required)
        {
            byte[] tmpBuff = new byte[required];

            int leftInBuffer = mReadLen - mReadPos;
            for (int i = 0; i < leftInBuffer; ++i)
            {
                tmpBuff[i] = mBuffer[mReadPos];
                mReadPos++;
            }

            FillBufferForFastDeserialization(required - leftInBuffer);

            for (int i = leftInBuffer; i < required; ++i)
            {
                tmpBuff[i] = mBuffer[mReadPos];
                mReadPos++;
            }

            return tmpBuff;
        }

        void FillBufferForFastDeserialization(int required)
        {
            // Pending writes are flushed first because the refill overwrites the shared buffer.
            if (mWritePos > 0)
                FlushWrite();

            mReadPos = mReadLen = 0;

            // The loop keeps reading until at least required bytes are buffered, since a single
            // Read may return fewer. It may buffer up to mBufferSize bytes.
            while (mReadLen < required)
            {
                int bytesread = mUnderlyingStream.Read(mBuffer, mReadLen, mBufferSize - mReadLen);
                // A zero-byte read means the stream ended before a whole value arrived.
                if (bytesread == 0)
                    ThrowEndOfFile();

                mReadLen += bytesread;
            }
        }

        #region Public properties
        public override bool CanRead {
            // Returns false after Dispose rather than throwing, because the underlying stream is
            // then null.
            get { return (mUnderlyingStream != null) && mUnderlyingStream.CanRead; }
        }

        public override bool CanWrite
        {
            get { return (mUnderlyingStream != null) && mUnderlyingStream.CanWrite; }
        }

        public override bool CanSeek
        {
            get { return (mUnderlyingStream != null) && mUnderlyingStream.CanSeek; }
        }

        public override long Length
        {
            get { EnsureNotClosed();

                // Pending bytes are written first, so the reported length includes them.
                if (mWritePos > 0)
                    FlushWrite();

                return mUnderlyingStream.Length;
            }
        }

        public override long Position
        {
            get { EnsureNotClosed();
                EnsureCanSeek();

                // Subtracts the unread buffered bytes and adds the pending ones. With the
                // underlying stream at 200, 100 bytes buffered, 30 consumed and nothing pending,
                // this gives 200 - 70 = 130.
                return mUnderlyingStream.Position + (mReadPos - mReadLen + mWritePos);
            }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException("value", "ArgumentOutOfRange_NeedNonNegNum");

                EnsureNotClosed();
                EnsureCanSeek();

                // Pending writes are flushed and the read window dropped before seeking, so no
                // buffered bytes refer to the old position.
                if (mWritePos > 0)
                    FlushWrite();

                mReadPos = mReadLen = 0;
                mUnderlyingStream.Seek(value, SeekOrigin.Begin);
            }
        }
        #endregion

        /// <summary>
        /// Seeking is supported only through the Position setter.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        private void EnsureNotClosed() {
            if (mUnderlyingStream == null)
                throw new IOException("Stream is closed");
        }

        private void EnsureCanSeek() {
            if (!mUnderlyingStream.CanSeek)
                throw new IOException("Stream can't seek");
        }

        private void EnsureCanRead() {
            if (!mUnderlyingStream.CanRead)
                throw new IOException("Read not supported");
        }

        private void EnsureCanWrite() {
            if (!mUnderlyingStream.CanWrite)
                throw new IOException("Write not supported");
        }

        private void EnsureShadowBufferAllocated()
        {
            // Grows the buffer at most once: it is skipped when the buffer is already larger than
            // mBufferSize, or when mBufferSize already reaches the cap.
            if (mBuffer.Length != mBufferSize || mBufferSize >= MaxShadowBufferSize)
                return;

            // The new array is allocated directly rather than taken from the pool, and only the
            // mWritePos pending bytes are carried over.
            byte[] shadowBuffer = new byte[Math.Min(mBufferSize + mBufferSize, MaxShadowBufferSize)];
            Buffer.BlockCopy(mBuffer, 0, shadowBuffer, 0, mWritePos);
            mBuffer = shadowBuffer;
        }

        void ThrowEndOfFile()
        {
            // When the stack holds a NetworkStream, the end of data is reported as the remote host
            // closing the socket.
            if (mUnderlyingStream is StreamStack)
            {
                StreamStack st = mUnderlyingStream as StreamStack;
                if (st.GetStream(typeof(System.Net.Sockets.NetworkStream)) != null)
                    throw new PlasticBinaryReader.EofException("The remote host closed the socket");
            }

            throw new PlasticBinaryReader.EofException("End of file");
        }

        /// <summary>
        /// Caps the grown buffer Write uses to send pending and new data in one call.
        /// </summary>
        private const int MaxShadowBufferSize = 80 * 1024; // 80K

        /// <summary>
        /// When set, Dispose closes the underlying stream without flushing pending writes.
        /// </summary>
        public static bool DontFlushInDisposeForTesting;
    }
}
