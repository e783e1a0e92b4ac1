// Stands in for the pkt-line layer of the LibGit2Sharp fork the Git server code was written
// against: git's length-prefixed line framing and the side-band multiplexing on top of it.
using System;
using System.IO;
using System.Text;

namespace LibGit2Sharp
{
    /// <summary>
    /// Frames git pkt-lines over a stream: PktLineReader reads a four-hex-digit length that counts
    /// its own four bytes, takes 0000 as a flush-pkt and reads the rest as payload, while
    /// PktLineWriter writes the same framing and, once SetSideBand has chosen a packet size, splits
    /// side-band data into packets whose first byte names the channel. Every writing method locks
    /// on the writer, so packets written from several threads do not interleave.
    /// </summary>
    internal class PktLineReader
    {
        internal PktLineReader(Stream stream)
        {
            mStream = stream;
        }

        /// <summary>
        /// Reads one pkt-line as text without its trailing LF. Null for a flush-pkt; throws at the
        /// end of the stream.
        /// </summary>
        internal string ReadLine()
        {
            byte[] data = ReadPacket();
            if (data == null)
                return null;

            string line = Encoding.UTF8.GetString(data);
            return line.EndsWith("\n") ? line.Substring(0, line.Length - 1) : line;
        }

        /// <summary>
        /// Like ReadLine, but null also at the end of the stream.
        /// </summary>
        internal string TryReadLine(out bool bEndOfStream)
        {
            bEndOfStream = false;

            byte[] lengthBytes = new byte[4];
            if (!TryReadExact(lengthBytes, 4))
            {
                bEndOfStream = true;
                return null;
            }

            byte[] data = ReadPayload(lengthBytes);
            if (data == null)
                return null;

            string line = Encoding.UTF8.GetString(data);
            return line.EndsWith("\n") ? line.Substring(0, line.Length - 1) : line;
        }

        byte[] ReadPacket()
        {
            byte[] lengthBytes = new byte[4];
            if (!TryReadExact(lengthBytes, 4))
                throw new EndOfStreamException("The git client closed the connection");

            return ReadPayload(lengthBytes);
        }

        byte[] ReadPayload(byte[] lengthBytes)
        {
            int length = Convert.ToInt32(Encoding.ASCII.GetString(lengthBytes), 16);
            if (length == 0)
                return null;

            if (length < 4)
                throw new InvalidDataException("Invalid pkt-line length " + length);

            byte[] data = new byte[length - 4];
            if (!TryReadExact(data, data.Length))
                throw new EndOfStreamException("The git client closed the connection");

            return data;
        }

        bool TryReadExact(byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = mStream.Read(buffer, done, count - done);
                if (n <= 0)
                    return false;
                done += n;
            }
            return true;
        }

        readonly Stream mStream;
    }

    internal class PktLineWriter
    {
        internal PktLineWriter(Stream stream)
        {
            mStream = stream;
        }

        internal void WriteLine(string line)
        {
            Write(Encoding.UTF8.GetBytes(line));
        }

        internal void Write(byte[] data)
        {
            lock (this)
            {
                WritePacket(mStream, data, 0, data.Length);
            }
        }

        internal void WriteFlush()
        {
            lock (this)
            {
                mStream.Write(FLUSH, 0, FLUSH.Length);
                mStream.Flush();
            }
        }

        /// <summary>
        /// Sends data on a side-band channel (1 data, 2 progress, 3 error), split in packets of
        /// the size the client asked for. Without side-band, data goes out raw and progress is
        /// dropped.
        /// </summary>
        internal void WriteBand(int band, byte[] data, int offset, int count)
        {
            lock (this)
            {
                if (mMaxBandPayload == 0)
                {
                    if (band == 1)
                        mStream.Write(data, offset, count);
                    return;
                }

                if (band == 2 && mbNoProgress)
                    return;

                byte[] packet = new byte[mMaxBandPayload + 1];
                packet[0] = (byte)band;

                while (count > 0)
                {
                    int n = Math.Min(count, mMaxBandPayload);
                    Buffer.BlockCopy(data, offset, packet, 1, n);
                    WritePacket(mStream, packet, 0, n + 1);
                    offset += n;
                    count -= n;
                }
            }
        }

        internal void SetSideBand(bool bSideBand64k, bool bSideBand, bool bNoProgress)
        {
            if (bSideBand64k)
                mMaxBandPayload = 65520 - 5;
            else if (bSideBand)
                mMaxBandPayload = 1000 - 5;

            mbNoProgress = bNoProgress;
        }

        internal bool HasSideBand { get { return mMaxBandPayload != 0; } }

        static void WritePacket(Stream stream, byte[] data, int offset, int count)
        {
            byte[] length = Encoding.ASCII.GetBytes((count + 4).ToString("x4"));
            stream.Write(length, 0, 4);
            stream.Write(data, offset, count);
        }

        readonly Stream mStream;
        int mMaxBandPayload;
        bool mbNoProgress;

        static readonly byte[] FLUSH = Encoding.ASCII.GetBytes("0000");
    }
}
