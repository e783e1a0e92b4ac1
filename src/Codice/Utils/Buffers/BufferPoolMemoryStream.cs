/*
 * This is a seekable, growable in-memory Stream whose storage is a byte array taken from a
 * FlexibleBufferPool instead of being allocated directly. mLength counts the valid bytes and never
 * exceeds the array length, while mPosition may be moved past mLength. A later write zero-fills
 * that gap, because pooled arrays may still hold earlier data. When a write or SetLength needs
 * more room, ExtendBuffer takes a larger array from the pool, copies the old one into it and
 * returns the old one. Dispose hands the current array back to the pool unless GetInternalBuffer
 * passed ownership to the caller.
 */
using System;
using System.Buffers;
using System.IO;

namespace Codice.Utils.Buffers
{
    public class BufferPoolMemoryStream : Stream
    {
        public BufferPoolMemoryStream(FlexibleBufferPool bufferPool, int initialSize)
        {
            if (initialSize <= 0)
            {
                // A zero or negative size falls back to 16 bytes.
                initialSize = DEFAULT_INITIAL_SIZE;
            }

            mBufferPool = bufferPool;
            // The pool rounds the request up to a power of two, so the array may be longer than
            // initialSize. For example, 20 yields a 32-byte array, and that longer length is the
            // usable capacity.
            mBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(initialSize);
        }

        public override bool CanRead
        {
            // All three capability flags become false once Dispose has cleared mBuffer.
            get { return mBuffer != null; }
        }

        public override bool CanSeek
        {
            get { return mBuffer != null; }
        }

        public override bool CanWrite
        {
            get { return mBuffer != null; }
        }

        public override long Length
        {
            get
            {
                if (mBuffer == null)
                    throw BuildClosedStreamError();

                return mLength;
            }
        }

        public override long Position
        {
            get { return mPosition; }
            set
            {
                if (value < 0)
                    throw BuilNeedNotNegativeError("value");

                if (mBuffer == null)
                    throw BuildClosedStreamError();

                // Positions are stored as int. A value past the current length is accepted and
                // only takes effect on the next write.
                if (value >= int.MaxValue)
                    throw BuildPositionTooBigError(value, "value");

                mPosition = (int)value;
            }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw BuilNeedNotNegativeError("offset");

            if (count < 0)
                throw BuilNeedNotNegativeError("count");

            if (buffer.Length - offset < count)
                throw BuildInvalidBufferOffsetLengthError();

            int remaining = mLength - mPosition;
            // Clamps to both the bytes left and the requested count. A position at or past mLength
            // yields 0, which Stream callers read as end of stream.
            if (remaining > count) remaining = count;
            if (remaining <= 0)
                return 0;

            // Copies of 32 bytes or fewer go through CustomCopy.
            if (remaining <= MIN_BLOCK_COPY_SIZE)
            {
                CustomCopy(mBuffer, mPosition, buffer, offset, remaining);
            }
            else
            {
                Buffer.BlockCopy(mBuffer, mPosition, buffer, offset, remaining);
            }

            mPosition += remaining;

            return remaining;
        }

        public override int ReadByte()
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (mPosition >= mLength)
                return -1;

            return mBuffer[mPosition++];
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            // Only the upper bound is checked here; the checks for each origin below catch results
            // that fall before the start.
            if (offset > int.MaxValue)
            {
                throw BuildPositionTooBigError(offset, "offset");
            }

            switch (origin)
            {
                case SeekOrigin.Begin:
                    if (offset < 0) throw BuildIoSeekBeforeBeginError();
                    mPosition = (int)offset;
                    break;
                case SeekOrigin.Current:
                    // An overflow wraps into a negative value and is reported as a seek before the
                    // beginning. For example, with mLength 100, Seek(-10, End) gives 90 and
                    // Seek(-110, End) throws.
                    int tempPosition = unchecked(mPosition + (int)offset);
                    if (tempPosition < 0) throw BuildIoSeekBeforeBeginError();
                    mPosition = tempPosition;
                    break;
                case SeekOrigin.End:
                    tempPosition = unchecked(mLength + (int)offset);
                    if (tempPosition < 0) throw BuildIoSeekBeforeBeginError();
                    mPosition = tempPosition;
                    break;
                default:
                    throw new ArgumentException("Invalid seek origin.", "origin");
            }

            return mPosition;
        }

        public override void SetLength(long value)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (value < 0 || value > int.MaxValue)
                throw new ArgumentOutOfRangeException("value", "BufferedMemoryStream length must be non-negative and less than 2^31 - 1");

            int newSize = (int)value;

            // Growth goes through ExtendBuffer, which at least doubles the capacity.
            if (value > mBuffer.Length)
            {
                ExtendBuffer(newSize);
            }

            if (newSize > mLength)
            {
                // The new tail is zeroed because the pooled array may still hold bytes from
                // earlier use or from a previous, longer length. For example, growing from 10 to
                // 20 clears bytes 10 to 19.
                Array.Clear(mBuffer, mLength, newSize - mLength);
            }

            // Shrinking below the position pulls the position back to the new end.
            if (mPosition > newSize)
            {
                mPosition = newSize;
            }

            mLength = newSize;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (offset < 0)
                throw BuilNeedNotNegativeError("offset");
            if (count < 0)
                throw BuilNeedNotNegativeError("count");
            if (buffer.Length - offset < count)
                throw BuildInvalidBufferOffsetLengthError();

            // A sum that wraps to a negative value means the stream would go past int.MaxValue
            // bytes.
            int newPosition = unchecked(mPosition + count);
            // Check for overflow
            if (newPosition < 0)
                throw BuildStreamTooLongError();

            if (newPosition > mLength)
            {
                // Requested size exceeds our buffer size, increase our buffer
                if (newPosition > mBuffer.Length)
                {
                    ExtendBuffer(newPosition);
                }

                // Worked example: with mLength 10, mPosition 15 and count 5, newPosition is 20.
                // Bytes 10 to 14 are cleared, bytes 15 to 19 receive the data and mLength becomes
                // 20.
                if (mLength < mPosition)
                {
                    // We may have grown further than the new Position we will eventually set
                    // Therefore, we zero out the memory until [Position] to make sure it's all zeros
                    Array.Clear(mBuffer, mLength, mPosition - mLength);
                }

                mLength = newPosition;
            }

            if (count <= MIN_BLOCK_COPY_SIZE)
            {
                CustomCopy(buffer, offset, mBuffer, mPosition, count);
            }
            else
            {
                Buffer.BlockCopy(buffer, offset, mBuffer, mPosition, count);
            }

            mPosition = newPosition;
        }

        public override void WriteByte(byte value)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            // Only a write at or past the end can extend the stream; overwriting inside the
            // content leaves mLength unchanged.
            if (mPosition >= mLength)
            {
                // Check for overflow
                int newPosition = unchecked(mPosition + 1);
                if (newPosition < 0)
                    throw BuildStreamTooLongError();

                if (newPosition > mBuffer.Length)
                {
                    ExtendBuffer(newPosition);
                }

                if (mLength < mPosition)
                {
                    // We may have grown further than the new Position we will eventually set
                    // Therefore, we zero out the memory until [Position] to make sure it's all zeros
                    Array.Clear(mBuffer, mLength, mPosition - mLength);
                }

                mLength = newPosition;
            }

            mBuffer[mPosition++] = value;
        }

        /// <summary>
        /// Returns the live array, which can be longer than Length; only the first Length bytes are
        /// content. Passing false stops Dispose from returning the array to the pool, so the caller
        /// owns it. If a later write grows the stream, ExtendBuffer leaves that array with the
        /// caller and sets the flag again, so the new array goes back to the pool.
        /// </summary>
        public byte[] GetInternalBuffer(bool bReleaseBufferOnClose)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            mbReleaseBuffer = bReleaseBufferOnClose;
            return mBuffer;
        }

        public byte[] GetContentCopy()
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            // Unlike GetInternalBuffer, the copy is exactly Length bytes long and stays usable
            // after Dispose.
            byte[] copy = new byte[mLength];
            Buffer.BlockCopy(mBuffer, 0, copy, 0, mLength);
            return copy;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // A second Dispose finds mBuffer null and does nothing except call the base.
                if (mBuffer == null)
                {
                    return;
                }
                if (mbReleaseBuffer)
                {
                    mBufferPool.ReturnBuffer(mBuffer);
                }
                // With mBuffer cleared, every later operation throws ObjectDisposedException and
                // the Can* properties report false.
                mBuffer = null;
                mLength = 0;
                mPosition = 0;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void ExtendBuffer(int newMinSize)
        {
            // Doubling keeps the number of regrowths logarithmic. For example, a 16-byte array
            // asked to hold 20 bytes grows to max(20, 32) = 32.
            newMinSize = Math.Max(newMinSize, mBuffer.Length * 2);
            byte[] newBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(newMinSize);
            try
            {
                // Copies the whole old capacity, which covers all mLength valid bytes.
                Buffer.BlockCopy(mBuffer, 0, newBuffer, 0, mBuffer.Length);

                if (mbReleaseBuffer)
                {
                    // The old array is returned only if this stream owns it; an array handed out
                    // by GetInternalBuffer(false) stays with its caller.
                    mBufferPool.ReturnBuffer(mBuffer);
                }
                mbReleaseBuffer = true;

                mBuffer = newBuffer;
            }
            catch
            {
                // On failure the new array goes back to the pool, and the stream keeps its old
                // array and flags unchanged.
                mBufferPool.ReturnBuffer(newBuffer);
                throw;
            }
        }

        // Performance of this class is critical so we don't want to use the 
        // expensive Buffer.BlockCopy to replace it for small buffers.
        private static void CustomCopy(byte[] srcBuffer, int srcOffset, byte[] dstBuffer, int dstOffset, int count)
        {
            // Copies from the last byte down to the first.
            while (--count >= 0)
                dstBuffer[dstOffset + count] = srcBuffer[srcOffset + count];
        }

        private static Exception BuilNeedNotNegativeError(string paramName)
        {
            throw new ArgumentException("Non-negative number required.", paramName);
        }

        private static ArgumentException BuildPositionTooBigError(long position, string paramName)
        {
            return new ArgumentException(string.Format("Position ({0}) must be less than 2^31 - 1.", position), paramName);
        }

        private static ArgumentException BuildInvalidBufferOffsetLengthError()
        {
            return new ArgumentException(
                "Offset and length were out of bounds for the array or count is greater than the number of elements from index to the end of the source collection.");
        }

        private static IOException BuildIoSeekBeforeBeginError()
        {
            return new IOException("An attempt was made to move the position before the beginning of the stream.");
        }

        private static IOException BuildStreamTooLongError()
        {
            return new IOException("Stream was too long");
        }

        private static Exception BuildClosedStreamError()
        {
            return new ObjectDisposedException("Cannot access a closed stream");
        }

        private byte[] mBuffer;
        /// <summary>
        /// Invariant while the stream is open: 0 &lt;= mLength &lt;= mBuffer.Length.
        /// </summary>
        private int mLength;
        /// <summary>
        /// Can exceed mLength after Position or Seek; Read then returns 0 until a write fills the
        /// gap.
        /// </summary>
        private int mPosition;

        private const int DEFAULT_INITIAL_SIZE = 16;
        private const int MIN_BLOCK_COPY_SIZE = 32;

        private FlexibleBufferPool mBufferPool;
        /// <summary>
        /// True while this stream owns mBuffer and must return it to the pool on Dispose or on
        /// growth.
        /// </summary>
        private bool mbReleaseBuffer = true;
    }
}
