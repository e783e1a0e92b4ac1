/*
 * Wraps the given stream in a counting stream and reads through it as a BinaryReader, so every
 * primitive, string or byte block read adds to a running byte count that can be seeded and
 * queried. Each read override turns end-of-stream failures into the single EofException type.
 * Peeked and pushed-back bytes live in a stack inside the counting stream, which serves them
 * before the inner stream and keeps Position and the count consistent with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Reads what PlasticBinaryWriter writes. It counts the bytes it reads, can peek one byte
    /// ahead or have bytes pushed back, and ends every short read with EofException.
    /// </summary>
    public class PlasticBinaryReader : BinaryReader
    {
        public class EofException : EndOfStreamException
        {
            public EofException(string message) : base(message)
            {
            }
        }

        public PlasticBinaryReader(Stream stream)
            : this(stream, new UTF8Encoding(false))
        {
        }

        public PlasticBinaryReader(Stream stream, Encoding encoding)
            : base(new CountingStream(stream), encoding)
        {
            // BaseStream is the CountingStream made in the base call, and the cast keeps a typed
            // handle to it for the count and the pushback stack.
            mCounter = (CountingStream)BaseStream;
            mEncoding = encoding;
        }

        /// <summary>
        /// A reader whose count starts at readCount: the bytes already taken from the stream
        /// before the reader was made.
        /// </summary>
        public static PlasticBinaryReader CreateWithAnInitialReadCount(Stream stream, int readCount)
        {
            PlasticBinaryReader result = new PlasticBinaryReader(stream);
            // For example, if 4 bytes were read from the stream before this reader existed,
            // GetReadBytes returns 4 plus whatever this reader reads.
            result.mCounter.ReadBytes = readCount;
            return result;
        }

        public override string ReadString()
        {
            // A string is an Int32 byte length followed by that many encoded bytes. A length of
            // -1, or any negative value, gives null, and 0 gives an empty string.
            int length = ReadInt32();
            if (length < 0)
                return null;

            return mEncoding.GetString(ReadBytes(length));
        }

        public override long ReadInt64() { return Guard(base.ReadInt64); }

        public override ulong ReadUInt64() { return Guard(base.ReadUInt64); }

        public override int ReadInt32() { return Guard(base.ReadInt32); }

        public override uint ReadUInt32() { return Guard(base.ReadUInt32); }

        public override short ReadInt16() { return Guard(base.ReadInt16); }

        public override byte ReadByte() { return Guard(base.ReadByte); }

        public override bool ReadBoolean() { return Guard(base.ReadBoolean); }

        public override byte[] ReadBytes(int count)
        {
            byte[] result = base.ReadBytes(count);
            // BinaryReader returns a shorter array at the end of the stream instead of throwing,
            // and this check turns that into an EofException.
            if (result.Length < count)
                throw new EofException("End of file");
            return result;
        }

        /// <summary>
        /// Fills buffer[offset..offset+count) or throws EofException.
        /// </summary>
        public void ReadBytes(byte[] buffer, int offset, int count)
        {
            try
            {
                // This goes straight to the counting stream and bypasses BinaryReader, but the
                // bytes are still counted there.
                BaseStream.ReadExactly(buffer, offset, count);
            }
            catch (EndOfStreamException e)
            {
                throw new EofException(e.Message);
            }
        }

        /// <summary>
        /// The next byte without taking it, or -1 at the end of the stream.
        /// </summary>
        public int PeekByte()
        {
            return mCounter.Peek();
        }

        /// <summary>
        /// Pushes a byte back: the next read returns it first.
        /// </summary>
        public void AddPeekByte(byte value)
        {
            mCounter.PushBack(value);
        }

        public long Position
        {
            get { return mCounter.Position; }
            set { mCounter.Position = value; }
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            return mCounter.Seek(offset, origin);
        }

        public void Close(bool bLeaveStreamOpen) { if (!bLeaveStreamOpen) Close(); }

        public Stream GetInnerStream()
        {
            return mCounter.Inner;
        }

        public int GetReadBytes()
        {
            return (int)mCounter.ReadBytes;
        }

        static T Guard<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (EofException)
            {
                // EofException derives from EndOfStreamException, so it is rethrown as it is here
                // instead of being wrapped again by the next catch.
                throw;
            }
            catch (EndOfStreamException e)
            {
                throw new EofException(e.Message);
            }
        }

        readonly CountingStream mCounter;
        readonly Encoding mEncoding;

        /// <summary>
        /// Passes everything to the inner stream, counting the bytes read and written and
        /// serving pushed-back bytes before the inner stream's.
        /// </summary>
        internal class CountingStream : Stream
        {
            internal CountingStream(Stream inner)
            {
                Inner = inner;
            }

            internal readonly Stream Inner;
            internal long ReadBytes;
            internal long WrittenBytes;

            internal int Peek()
            {
                if (mPushedBack.Count > 0)
                    return mPushedBack.Peek();

                // A peeked byte is taken from the inner stream and stacked, but it is not counted
                // until Read later pops it.
                int value = Inner.ReadByte();
                if (value == -1)
                    return -1;

                mPushedBack.Push((byte)value);
                return value;
            }

            internal void PushBack(byte value)
            {
                mPushedBack.Push(value);
                // A pushed-back byte is counted again when Read returns it, so the count is
                // lowered by one beforehand to leave it counted once.
                ReadBytes--;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = 0;
                while (mPushedBack.Count > 0 && read < count)
                    buffer[offset + read++] = mPushedBack.Pop();

                // Once some pushed-back bytes have been served, the inner stream is read only if
                // it is seekable and has bytes left. This way the call returns what it has without
                // waiting on a stream whose remaining length can't be checked.
                if (read < count && (read == 0 || DataAvailable()))
                    read += Inner.Read(buffer, offset + read, count - read);

                ReadBytes += read;
                return read;
            }

            bool DataAvailable()
            {
                return Inner.CanSeek && Inner.Position < Inner.Length;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Inner.Write(buffer, offset, count);
                WrittenBytes += count;
            }

            public override void Flush() { Inner.Flush(); }

            public override long Seek(long offset, SeekOrigin origin)
            {
                // Pushed-back bytes belong to the old position, so they are dropped before moving.
                mPushedBack.Clear();
                return Inner.Seek(offset, origin);
            }

            public override void SetLength(long value) { Inner.SetLength(value); }

            public override bool CanRead { get { return Inner.CanRead; } }

            public override bool CanSeek { get { return Inner.CanSeek; } }

            public override bool CanWrite { get { return Inner.CanWrite; } }

            public override long Length { get { return Inner.Length; } }

            public override long Position
            {
                // Bytes in the stack were already taken from the inner stream, so the logical
                // position is that many bytes behind it. For example, an inner position of 10 with
                // one peeked byte gives 9.
                get { return Inner.Position - mPushedBack.Count; }
                set { mPushedBack.Clear(); Inner.Position = value; }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    Inner.Dispose();
                base.Dispose(disposing);
            }

            readonly Stack<byte> mPushedBack = new Stack<byte>();
        }
    }
}
