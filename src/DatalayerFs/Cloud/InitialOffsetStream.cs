/*
 * Wraps a stream so that its first bytes, up to a fixed offset, are hidden. Length, Position,
 * SetLength and Begin-relative seeks are shifted by that offset, while Read, Write and Flush pass
 * straight through to the inner stream. Build places the inner stream at the offset before
 * wrapping it, and Close closes the inner stream only when that was requested.
 */
using System.IO;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// This Stream implements initial data skipping.
    /// </summary>
    public class InitialOffsetStream : Stream
    {
        readonly Stream mStream;
        readonly long mOffset;
        readonly bool mbCloseInnerStream;

        InitialOffsetStream(Stream stream, long beginningOffset, bool bCloseInnerStream)
        {
            mStream = stream;
            mOffset = beginningOffset;
            mbCloseInnerStream = bCloseInnerStream;
        }

        public static InitialOffsetStream Build(Stream stream, long offset)
        {
            return Build(stream, offset, true);
        }

        /// <summary>
        /// The inner stream is moved only when it is behind the offset, which needs a seekable
        /// stream. With offset 100, an inner position of 40 becomes 100 and the wrapper's Position
        /// is 0; an inner position of 150 is left alone and Position reads 50.
        /// </summary>
        public static InitialOffsetStream Build(
            Stream stream, long offset, bool bCloseInnerStream)
        {
            if (stream.Position < offset)
                stream.Seek(offset, SeekOrigin.Begin);
            return new InitialOffsetStream(stream, offset, bCloseInnerStream);
        }

        #region Stream overrides

        public override bool CanRead
        {
            get { return mStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return mStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return mStream.CanWrite; }
        }

        public override long Length
        {
            // For example, an inner length of 1000 with offset 100 reports 900.
            get { return mStream.Length - mOffset; }
        }

        public override long Position
        {
            get { return mStream.Position - mOffset; }
            set { mStream.Seek(value + mOffset, SeekOrigin.Begin); }
        }

        /// <summary>
        /// Begin adds the hidden offset. For Current and End, the inner stream seeks first; if that
        /// leaves it inside the hidden prefix, a second seek adds mOffset to the requested offset
        /// with the same origin. The returned value is the inner stream's position, not shifted by
        /// the offset.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin)
                return mStream.Seek(offset + mOffset, origin);

            long ret = mStream.Seek(offset, origin);

            // Fix position in case it's left behind
            if (mStream.Position < mOffset)
                return mStream.Seek(mOffset + offset, origin);

            return ret;
        }

        public override void SetLength(long value)
        {
            // For example, SetLength(900) with offset 100 sets the inner length to 1000.
            mStream.SetLength(value + mOffset);
        }

        /// <summary>
        /// No bounds are applied here: reads rely on the inner position already being at or past
        /// the offset, which Build and the seeks keep.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return mStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            mStream.Flush();
        }

        /// <summary>
        /// When mbCloseInnerStream is false, the inner stream stays open for the caller to close.
        /// </summary>
        public override void Close()
        {
            if (!mbCloseInnerStream)
                return;

            mStream.Close();
        }
        #endregion
    }
}
