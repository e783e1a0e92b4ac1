/*
 * Wraps another stream so that each write is sent as one or more LZ4 frames and each read returns
 * decompressed bytes from those frames. A frame is a header of 1, 2 or 5 bytes, holding a
 * compressed flag and a size, followed by that many payload bytes. Write builds headers with
 * CreateHeader; Read parses them with FromHeader and SizeFromHeader, then fills a CurrentReadChunk
 * that later Read calls drain. Buffers come from the FlexibleBufferPool given to the constructor
 * and go back to it once a write ends or a read chunk is used up, and Dispose returns any chunk
 * still held. Two stopwatches add up the time spent compressing and decompressing.
 */
using System;
using System.Diagnostics;
using System.IO;

using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Lz4
{
    /*
        According to https://github.com/lz4/lz4/tree/master/lib:
        "First, it is not a "memory" or "data" compression algorithm.
        It is a "communication" or "transport" compression algorithm".
    
        This means we need to specify the block being compressed/uncompressed
        in the stream. That is what you can call "framing" in the LZ4 jargon.
        https://github.com/lz4/lz4/wiki/lz4_Frame_format.md

        So, as a very simple initial implementation, a size header at the
        beginning of any block could be enough.
    */
    public sealed class PlasticLz4Stream : Stream
    {
        /// <summary>
        /// These are the values of bits 5 and 6 of the first header byte. Tiny keeps the size in
        /// the low five bits, Small adds a second byte, and Int stores the size in four more bytes,
        /// big-endian.
        /// </summary>
        private enum SizeType
        {
            Tiny = 0,
            Small = 1,
            Int = 2
        }

        public PlasticLz4Stream(
            Stream target,
            FlexibleBufferPool lz4BufferPool)
        {
            mTarget = target;
            mBufferPool = lz4BufferPool;
        }

        /// <summary>
        /// Both timers add up time across all calls on this stream, since each is started and
        /// stopped per chunk and never reset.
        /// </summary>
        internal long GetCompressTimeMsec()
        {
            return mCompressStopwatch.ElapsedMilliseconds;
        }

        internal long GetUncompressTimeMsec()
        {
            return mUncompressStopwatch.ElapsedMilliseconds;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Larger writes are split so no frame carries more than MAX_CHUNK_SIZE raw bytes,
            // which lets the reader decompress any frame into a buffer of that size. A 12 MB write
            // becomes frames of 5, 5 and 2 MB.
            if (count > MAX_CHUNK_SIZE)
            {
                while (count > 0)
                {
                    int chunkCount = Math.Min(count, MAX_CHUNK_SIZE);
                    Write(buffer, offset, chunkCount);
                    offset += chunkCount;
                    count -= chunkCount;
                }
                return;
            }

            // The output buffer is requested at the input's size and its actual length is passed
            // as the codec's limit, so compressed output that would not fit makes the codec report
            // failure.
            byte[] writeBuffer = mBufferPool.TakeBuffer(
                count, CHUNK_ALIGNMENT);

            try
            {
                mCompressStopwatch.Start();
                    int compressedCount = Compress(
                        buffer, writeBuffer, pOffset: offset, pCount: count, 
                        pBufferLength: writeBuffer.Length);
                mCompressStopwatch.Stop();

                // A compressed frame is kept only when the codec returned a positive count no
                // larger than the input. Otherwise the raw bytes are framed with the compressed
                // bit clear, so a payload never grows beyond its input size.
                if (compressedCount <= 0 || compressedCount > count)
                {
                    // write uncompressed
                    byte[] headerWrite = CreateHeader(false, count);

                    WriteToStream(mTarget, headerWrite, buffer, offset, count, mBufferPool);
                    return;
                }

                // In a compressed frame, the header holds the compressed length; the reader learns
                // the decompressed length only from the codec.
                byte[] header = CreateHeader(true, compressedCount);
                WriteToStream(mTarget, header, writeBuffer, 0, compressedCount, mBufferPool);
            }
            finally
            {
                mBufferPool.ReturnBuffer(writeBuffer);
            }
        }

        /// <summary>
        /// Header and payload are copied into one pooled buffer so the target receives a whole
        /// frame in a single Write call.
        /// </summary>
        static void WriteToStream(
            Stream target,
            byte[] header,
            byte[] buffer,
            int bufferOffset,
            int bufferCount,
            FlexibleBufferPool bufferPool)
        {
            byte[] toWrite = bufferPool.TakeBuffer(
                header.Length + bufferCount, CHUNK_ALIGNMENT);

            try
            {
                Buffer.BlockCopy(
                    header, 0, 
                    toWrite, 0, 
                    header.Length);
                Buffer.BlockCopy(
                    buffer, bufferOffset,
                    toWrite, header.Length,
                    bufferCount);

                target.Write(toWrite, 0, header.Length + bufferCount);
            }
            finally
            {
                bufferPool.ReturnBuffer(toWrite);
            }
        }

        static unsafe int Compress(byte[] input, byte[] output,
            int pOffset, int pCount, int pBufferLength)
        {
            // The fixed statements pin both arrays for the codec call; input starts at pOffset,
            // while output always starts at index 0.
            fixed (byte* pInput = &input[pOffset])
            fixed (byte* pOutput = &output[0])
            {
                return Lz4Api.LZ4_compress(pInput, pOutput, pCount, pBufferLength);
            }
        }

        static unsafe int Uncompress(byte[] input, byte[] output,
            int pOffset, int pCompressedSize, int pMaxDecompressedSize)
        {
            fixed (byte* pInput = &input[pOffset])
            fixed (byte* pOutput = &output[0])
            {
                return Lz4Api.LZ4_uncompress(pInput, pOutput,
                    pCompressedSize, pMaxDecompressedSize);
            }
        }

        /// <summary>
        /// For a first byte of 163, bit 7 is set, so bCompressed is true, and (163 &amp; 127)
        /// &gt;&gt; 5 is 1, so the size type is Small.
        /// </summary>
        static void FromHeader(
            byte[] header,
            out bool bCompressed,
            out SizeType sizeType)
        {
            byte b0 = header[0];

            bCompressed = (b0 & COMPRESSED_MASK) == COMPRESSED_MASK;
            sizeType = (SizeType)((b0 & SIZE_TYPE_MASK) >> 5);
        }

        /// <summary>
        /// Continuing that example with a second byte of 232, Small gives ((163 &amp; 31) &lt;&lt;
        /// 8) + 232 = 768 + 232 = 1000. A type value of 3, which CreateHeader never emits, falls
        /// through to 0, and Read rejects it.
        /// </summary>
        static int SizeFromHeader(SizeType sizeType, byte[] header)
        {
            switch (sizeType)
            {
                case SizeType.Tiny:
                    return header[0] & TINY_MASK;

                case SizeType.Small:
                    int sizeNum = ((header[0] & TINY_MASK) << 8) + header[1];
                    return sizeNum;

                case SizeType.Int:
                    return ((header[1] << 24)
                            | header[2] << 16
                            | header[3] << 8
                            | header[4]);
            }
            return 0;
        }

        /// <summary>
        /// Picks the shortest form that fits: one byte below 32, two bytes below 8192 (with the top
        /// five size bits in the first byte), and five bytes otherwise. A compressed size of 1000
        /// gives 163, 232; an uncompressed 20 gives the single byte 20; an uncompressed 10000 gives
        /// 64, 0, 0, 39, 16.
        /// </summary>
        static byte[] CreateHeader(bool bCompressed, int size)
        {
            byte[] result;

            if (size < 32)
            {
                result = new byte[1];
                if (bCompressed)
                    result[0] = COMPRESSED_MASK;
                result[0] += (byte)size;
                return result;
            }

            if (size < 8192)
            {
                result = new byte[2];
                if (bCompressed)
                    result[0] = COMPRESSED_MASK;
                result[0] += SMALL_MASK;
                result[0] += (byte)(size >> 8);
                result[1] = (byte)(size & 0xFF);
                return result;
            }

            result = new byte[5];
            if (bCompressed)
                result[0] = COMPRESSED_MASK;
            result[0] += INT_MASK;
            result[1] = (byte)((size & 0xFF000000) >> 24);
            result[2] = (byte)((size & 0xFF0000) >> 16);
            result[3] = (byte)((size & 0xFF00) >> 8);
            result[4] = (byte)(size & 0xFF);
            return result;
        }

        /// <summary>
        /// Holds one decoded frame: Buffer is pooled, Total is its valid length, and Read counts
        /// how much has been handed out. Buffer is set to null once it has been returned to the
        /// pool.
        /// </summary>
        class CurrentReadChunk
        {
            internal int Total = 0;
            internal byte[] Buffer = null;
            internal int Read = 0;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Leftover bytes of the current frame are served first, and a call never crosses into
            // the next frame, so it can return fewer bytes than count.
            if (mCurrentReadChunk != null &&
                mCurrentReadChunk.Read < mCurrentReadChunk.Total)
            {
                int canCopy = Math.Min(
                    count, mCurrentReadChunk.Total - mCurrentReadChunk.Read);

                Buffer.BlockCopy(
                    mCurrentReadChunk.Buffer, mCurrentReadChunk.Read,
                    buffer, offset,
                    canCopy);

                mCurrentReadChunk.Read += canCopy;

                // The buffer goes back to the pool as soon as its last byte is copied, not when
                // the next frame is read.
                if (mCurrentReadChunk.Read == mCurrentReadChunk.Total)
                {
                    mBufferPool.ReturnBuffer(mCurrentReadChunk.Buffer);
                    mCurrentReadChunk.Buffer = null;
                }

                return canCopy;
            }

            // Only one header byte is read first, because that byte tells whether 0, 1 or 4 more
            // header bytes follow.
            byte[] headerBytes = new byte[5];

            SafeRead(headerBytes, offset: 0, size: 1, st: mTarget);

            bool bCompressed;
            SizeType sizeType;

            FromHeader(headerBytes, out bCompressed, out sizeType);

            if (sizeType == SizeType.Small)
            {
                SafeRead(headerBytes, offset: 1, size: 1, st: mTarget);
            }
            else if (sizeType == SizeType.Int)
            {
                SafeRead(headerBytes, offset: 1, size: 4, st: mTarget);
            }

            int size = SizeFromHeader(sizeType, headerBytes);

            // Zero and negative sizes are rejected, and so is any size above MAX_CHUNK_SIZE, since
            // Write never produces a larger frame.
            if (size <= 0)
                throw new Exception("LZ4 error calculating size from header");

            if (size > MAX_CHUNK_SIZE)
                throw new Exception("LZ4 chunk size from header exceeds the maximum chunk size. Size = " + size);

            mCurrentReadChunk = ReadChunk(size, bCompressed, mTarget, mBufferPool, mUncompressStopwatch);

            // This recursion runs once: the new chunk has a Total above zero, so the first branch
            // copies from it.
            return Read(buffer, offset, count);
        }

        static CurrentReadChunk ReadChunk(int size, bool bCompressed, Stream target, FlexibleBufferPool bufferPool,
            Stopwatch stopWatch)
        {
            CurrentReadChunk result = new CurrentReadChunk();
            result.Read = 0;

            byte[] inputChunk = bufferPool.TakeBuffer(size, CHUNK_ALIGNMENT);
            byte[] outputChunk = null;

            try
            {
                // The whole frame payload is read before decoding, because the codec works on
                // complete blocks.
                SafeRead(inputChunk, 0, size, target);

                if (!bCompressed)
                {
                    result.Buffer = inputChunk;
                    result.Total = size;
                    // Clearing the local passes ownership of the pooled buffer to the result, so
                    // the finally block does not return it while the chunk still uses it.
                    inputChunk = null;
                    return result;
                }

                stopWatch.Start();

                // The output buffer is MAX_CHUNK_SIZE long, which is enough for any frame Write
                // produced, since Write never frames more raw bytes than that.
                outputChunk = bufferPool.TakeBuffer(MAX_CHUNK_SIZE, CHUNK_ALIGNMENT);

                int uncompressedChunkSize = 0;
                uncompressedChunkSize = Uncompress(
                    inputChunk, outputChunk, pOffset: 0, pCompressedSize: size,
                    pMaxDecompressedSize: outputChunk.Length);

                stopWatch.Stop();

                if (uncompressedChunkSize <= 0)
                    throw new Exception("Error in lz4 uncompress. Can't uncompress before the buffer is not big enough. " +
                                        "Uncompressed size = " + uncompressedChunkSize);

                result.Buffer = outputChunk;
                result.Total = uncompressedChunkSize;
                return result;
            }
            catch (Exception)
            {
                // On failure the output buffer goes back to the pool and the finally block returns
                // the input. On success only the input is returned, and the output lives on in the
                // chunk.
                bufferPool.ReturnBuffer(outputChunk);
                throw;
            }
            finally
            {
                bufferPool.ReturnBuffer(inputChunk);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until size bytes arrive. A
        /// zero-byte read means the other side closed, and it throws IOException instead of leaving
        /// a partial frame.
        /// </summary>
        static void SafeRead(byte[] buffer, int offset, int size, Stream st)
        {
            int totalRead = 0;
            while (totalRead < size)
            {
                int read = st.Read(buffer, offset + totalRead, size - totalRead);
                if (read == 0)
                    throw new IOException("Can't continue reading. The client closed the socket");
                totalRead += read;
            }
        }

        void FreeBuffers()
        {
            if (mCurrentReadChunk == null)
                return;

            if (mCurrentReadChunk.Buffer == null)
                return;

            mBufferPool.ReturnBuffer(mCurrentReadChunk.Buffer);
            mCurrentReadChunk.Buffer = null;
        }

        /// <summary>
        /// The target is flushed and closed only on an explicit Dispose. The pooled read buffer is
        /// returned and the base class disposed even if that close throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposing)
                    return;

                if (mTarget == null)
                    return;

                mTarget.Flush();
                mTarget.Close();
            }
            finally
            {
                FreeBuffers();
                base.Dispose(disposing);
            }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        /// <summary>
        /// Flush does no work of its own, because Write already hands each complete frame to the
        /// target.
        /// </summary>
        public override void Flush() { mTarget.Flush(); }
        public override long Length { get { throw new NotImplementedException(); } }
        public override long Position
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotImplementedException(); }
        public override void SetLength(long value) { throw new NotImplementedException(); }

        CurrentReadChunk mCurrentReadChunk = null;

        Stopwatch mCompressStopwatch = new Stopwatch();
        Stopwatch mUncompressStopwatch = new Stopwatch();

        Stream mTarget;
        FlexibleBufferPool mBufferPool;

        const int MB = 1048576;

        /// <summary>
        /// CHUNK_ALIGNMENT is passed to every TakeBuffer call. MAX_CHUNK_SIZE is 5 * 1048576 =
        /// 5242880 bytes.
        /// </summary>
        const int CHUNK_ALIGNMENT = 100;
        const int MAX_CHUNK_SIZE = 5 * MB;

        /// <summary>
        /// Flag bits of the first header byte: 128 marks a compressed frame, 32 and 64 select Small
        /// and Int, and 31 masks the five size bits kept in that byte.
        /// </summary>
        const byte COMPRESSED_MASK = 128;
        const int SIZE_TYPE_MASK = 127;
        const int TINY_MASK = 31;
        const byte SMALL_MASK = 32;
        const byte INT_MASK = 64;
    }
}
