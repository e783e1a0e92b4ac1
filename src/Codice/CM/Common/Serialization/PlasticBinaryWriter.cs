/*
 * Serializes primitives and length-prefixed strings through BinaryWriter, which here writes into a
 * PlasticBinaryReader.CountingStream wrapped around the caller's stream. Position, length and the
 * written-byte count all come from that wrapper. Strings written through BinaryWriter's own
 * Write(string) overload also go through WriteString, so each string is written in the format
 * PlasticBinaryReader reads.
 */
using System;
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Writes the values of the wire and file formats: numbers little endian, strings as their
    /// encoded byte count (-1 for null) followed by the bytes.
    /// </summary>
    public class PlasticBinaryWriter : BinaryWriter
    {
        public PlasticBinaryWriter(Stream stream)
            : this(stream, new UTF8Encoding(false))
        {
        }

        public PlasticBinaryWriter(Stream stream, Encoding encoding)
            : base(new PlasticBinaryReader.CountingStream(stream), encoding)
        {
            // OutStream is the wrapper just handed to the base constructor, so the cast succeeds.
            // It is kept to reach its position, counter and inner stream.
            mCounter = (PlasticBinaryReader.CountingStream)OutStream;
            mEncoding = encoding;
        }

        public void WriteInt64(long value) { Write(value); }

        public void WriteUInt64(ulong value) { Write(value); }

        public void WriteInt32(int value) { Write(value); }

        public void WriteUInt32(uint value) { Write(value); }

        public void WriteInt16(short value) { Write(value); }

        public void WriteByte(byte value) { Write(value); }

        public void WriteBool(bool value) { Write(value); }

        /// <summary>
        /// Writes just the raw bytes with no count before them, so the reader must already know how
        /// many to read.
        /// </summary>
        public void WriteBytes(byte[] buffer) { Write(buffer); }

        public void WriteBytes(byte[] buffer, int offset, int count) { Write(buffer, offset, count); }

        public void WriteString(string value)
        {
            if (value == null)
            {
                // The int cast picks the four-byte overload, so a null string is written as FF FF
                // FF FF.
                Write((int)-1);
                return;
            }

            byte[] bytes = mEncoding.GetBytes(value);
            // The prefix is the encoded byte count, not the character count. With UTF-8, "ab"
            // gives 02 00 00 00 61 62, and "é" gets a prefix of 2. An empty string writes only a
            // zero prefix.
            Write(bytes.Length);
            Write(bytes);
        }

        /// <summary>
        /// The same format as WriteString, which PlasticBinaryReader.ReadString reads.
        /// </summary>
        public override void Write(string value)
        {
            WriteString(value);
        }

        public long Position
        {
            get { return mCounter.Position; }
            set { mCounter.Position = value; }
        }

        public long Seek(long offset, SeekOrigin origin) { return mCounter.Seek(offset, origin); }

        public long Length
        {
            get { return mCounter.Length; }
        }

        public Stream GetInnerStream()
        {
            return mCounter.Inner;
        }

        public int GetWrittenBytes()
        {
            return (int)mCounter.WrittenBytes;
        }

        /// <summary>
        /// Flushes and closes the file under the writer.
        /// </summary>
        public void CloseFile()
        {
            Flush();
            mCounter.Inner.Close();
        }

        readonly PlasticBinaryReader.CountingStream mCounter;
        readonly Encoding mEncoding;
    }
}
