/*
 * Wraps another stream to count the bytes read and written and the time spent in each direction,
 * passing every other operation through unchanged. The counters and stopwatches keep adding up for
 * the wrapper's whole lifetime and are read through the internal getters. Traffic is a simple pair
 * of sent and received totals.
 */
using System.IO;
using System.Diagnostics;

namespace PlasticPipe
{
    public struct Traffic
    {
        public long SentBytes;
        public long RecvBytes;

        public Traffic(long sent, long recv)
        {
            SentBytes = sent;
            RecvBytes = recv;
        }
    }

    public class TrafficControlStream : Stream
    {
        /// <summary>
        /// Running totals that nothing in this class ever resets.
        /// </summary>
        long mRead = 0;
        long mWritten = 0;

        /// <summary>
        /// Each one is started and stopped around every call without a reset, so its elapsed time
        /// is the sum over all calls.
        /// </summary>
        Stopwatch mReadStopwatch = new Stopwatch();
        Stopwatch mWriteStopwatch = new Stopwatch();

        Stream mInnerStream;

        public TrafficControlStream(Stream inner)
        {
            mInnerStream = inner;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            mReadStopwatch.Start();
            int result = mInnerStream.Read(buffer, offset, count);
            // Adds the count the inner stream returned, not the count requested, so a 0 at end of
            // stream adds nothing.
            mRead += result;
            mReadStopwatch.Stop();
            return result;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mWriteStopwatch.Start();

            int readBufferSize = 512000;
            // Writes under 512000 bytes go through in one call; larger ones are split into chunks
            // of that size, with a shorter final chunk. For a count of 1,200,000 the chunks are
            // 512000, 512000 and 176000, and exactly 512000 gives a single chunk.
            if (count < readBufferSize)
            {
                mInnerStream.Write(buffer, offset, count);
                mWritten += count;
            }
            else
            {
                int i = 0;
                while (i < count) {
                    if (i + readBufferSize >= count)
                    {
                        readBufferSize = count - i;
                    }

                    // offset is added because i counts from the start of the caller's slice, not
                    // from the start of the array.
                    mInnerStream.Write(buffer, i + offset, readBufferSize);
                    mWritten += readBufferSize;
                    i += readBufferSize;
                }
            }

            mWriteStopwatch.Stop();
        }

        internal long GetWrittenBytes()
        {
            return mWritten;
        }

        internal long GetReadBytes()
        {
            return mRead;
        }

        internal long GetWriteTime()
        {
            return mWriteStopwatch.ElapsedMilliseconds;
        }

        internal long GetReadTime()
        {
            return mReadStopwatch.ElapsedMilliseconds;
        }

        public override bool CanRead { get { return mInnerStream.CanRead; } }
        public override bool CanSeek { get { return mInnerStream.CanSeek; } }
        public override bool CanWrite { get { return mInnerStream.CanWrite; } }
        public override void Flush() { mInnerStream.Flush(); }
        public override long Length { get { return mInnerStream.Length; } }
        public override long Position
        {
            get { return mInnerStream.Position; }
            set { mInnerStream.Position = value; }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return mInnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            mInnerStream.SetLength(value);
        }
    }
}
