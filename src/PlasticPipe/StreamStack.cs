/*
 * Presents a layered set of streams as one Stream by forwarding every read, write and property to
 * the topmost layer. The top is cached in mTop and recomputed from the list after Unstack or
 * CreateSslStream clear it. Stacking rules keep a buffered stream only at the top, and nothing may
 * be stacked over a PlasticBufferedStream. Static helpers inspect a reader's or writer's stack to
 * detect SSL, bypass the buffered top layer, or toggle its read buffering. List access is locked
 * on the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe
{
    public class StreamStack : Stream
    {
        /// <summary>
        /// Layers run from bottom to top. The last element is the top.
        /// </summary>
        List<Stream> mStreams = new List<Stream>();
        /// <summary>
        /// Cached top layer. Null means it must be re-read from mStreams.
        /// </summary>
        Stream mTop;

        /// <summary>
        /// Top() returns null on an empty stack, so this and the other forwarding members need at
        /// least one stacked stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return Top().Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Top().Write(buffer, offset, count);
        }

        public override bool CanRead {
            get {
                return Top().CanRead;
            }
        }

        public override bool CanSeek {
            get { return Top().CanSeek; }
        }

        public override bool CanWrite {
            get { return Top().CanWrite; }
        }

        public override void Flush() {
            Top().Flush();
        }

        public override long Length {
            get { return Top().Length; }
        }

        /// <summary>
        /// Only the top layer is closed directly here.
        /// </summary>
        public override void Close() {
            Top().Close();
            base.Close();
        }

        public override long Position {
            get { return Top().Position; }
            set { Top().Position = value; }
        }

        public override long Seek(long offset, SeekOrigin origin) {
            return Top().Seek(offset, origin);
        }

        public override void SetLength(long value) {
            Top().SetLength(value);
        }

        public System.Net.Security.SslStream CreateSslStream()
        {
            lock(this)
            {
                // The buffered top is removed from the list so that SSL wraps the raw layer
                // beneath it. The removed stream is not closed.
                if (Top() != null && Top() is PlasticBufferedStream)
                    mStreams.RemoveAt(mStreams.Count - 1);

                AssertBufferedOnlyOnTop(mStreams);

                mTop = null;

                // The SslStream is built over the new top with leaveInnerStreamOpen set to true,
                // and it is not added to the stack.
                System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(Top(), true);
                return ssl;
            }
        }

        /// <summary>
        /// Checks every layer except the last and throws if any of them is a PlasticBufferedStream
        /// or a System.IO.BufferedStream.
        /// </summary>
        static void AssertBufferedOnlyOnTop(List<Stream> streams) {
            // The only BufferedStream allowed is the top one.
            for (int i = streams.Count - 2; i >= 0; i--) {
                Stream st = streams[i];
                if (st is PlasticBufferedStream || st is System.IO.BufferedStream)
                    throw new Exception("Internal error for Plastic coders: can't have more than one BufferedStream");
            }
        }

        public void Stack(Stream st)
        {
            // Nesting stacks is rejected.
            if (st is StreamStack)
                throw new Exception("Can't stack a StreamStack");

            lock(this)
            {
                if (Top() != null) {
                    // A System.IO.BufferedStream on top is not rejected here, but the check below
                    // rejects it once another layer goes above it.
                    if (Top() is PlasticBufferedStream)
                        throw new Exception("Internal error for Plastic coders: do not add any Stream on top of a BufferedStream");

                    AssertBufferedOnlyOnTop(mStreams);
                }

                mStreams.Add(st);
                mTop = st;
            }
        }

        public void Unstack()
        {
            lock(this)
            {
                // List.RemoveAt throws on an empty stack. Clearing mTop makes Top() re-read the
                // new last element.
                mStreams.RemoveAt(mStreams.Count - 1);
                mTop = null;
            }
        }

        public Stream Top()
        {
            lock(this)
            {
                if (mTop == null)
                {
                    if (mStreams.Count == 0)
                        return null;

                    mTop = mStreams[mStreams.Count - 1];
                }
                return mTop;
            }
        }

        /// <summary>
        /// Matches the exact runtime type, not subclasses, and returns the lowest matching layer,
        /// or null if none matches.
        /// </summary>
        public object GetStream(Type t)
        {
            lock(this)
            {
                foreach (Stream s in mStreams)
                    if (s.GetType() == t)
                        return s;

                return null;
            }
        }

        public static bool ContainsSslStream(PlasticBinaryReader reader)
        {
            Stream baseReadStream = reader.GetInnerStream();
            if (!(baseReadStream is StreamStack))
                return false;

            StreamStack st = baseReadStream as StreamStack;
            lock(st)
            {
                // Uses "is", so subclasses of SslStream count as well, unlike GetStream.
                foreach (Stream s in st.mStreams)
                    if (s is System.Net.Security.SslStream)
                        return true;

                return false;
            }
        }

        /// <summary>
        /// If the top is a PlasticBufferedStream, returns a new writer over the layer beneath it so
        /// that writes skip the buffer. Otherwise returns the given writer.
        /// </summary>
        public static PlasticBinaryWriter GetNonBufferedWriter(PlasticBinaryWriter writer)
        {
            if (!(writer.GetInnerStream() is StreamStack))
                return writer;

            StreamStack st = writer.GetInnerStream() as StreamStack;
            lock(st)
            {
                if (!(st.Top() is PlasticBufferedStream))
                    return writer;

                return new PlasticBinaryWriter(st.Prev());
            }
        }

        /// <summary>
        /// Does nothing unless the reader sits on a stack topped by a PlasticBufferedStream.
        /// StartReadBuffering undoes this.
        /// </summary>
        public static void StopReadBuffering(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return;

            StreamStack st = reader.GetInnerStream() as StreamStack;
            lock(st)
            {
                if (!(st.Top() is PlasticBufferedStream))
                    return;

                (st.Top() as PlasticBufferedStream).StopBuffering();
            }
        }

        public static void StartReadBuffering(PlasticBinaryReader reader)
        {
            if (!(reader.GetInnerStream() is StreamStack))
                return;

            StreamStack st = reader.GetInnerStream() as StreamStack;
            lock(st)
            {
                if (!(st.Top() is PlasticBufferedStream))
                    return;

                (st.Top() as PlasticBufferedStream).StartBuffering();
            }
        }

        /// <summary>
        /// Returns the layer beneath a buffered top, or the whole stack when the top is not
        /// buffered.
        /// </summary>
        public static Stream GetNonBufferedStream(StreamStack st)
        {
            lock(st)
            {
                if (st.Top() is PlasticBufferedStream)
                    return st.Prev();

                return st;
            }
        }

        /// <summary>
        /// Needs at least two layers. Callers reach it only when the top is buffered.
        /// </summary>
        Stream Prev()
        {
            lock(this)
            {
                return mStreams[mStreams.Count - 2];
            }
        }
    }
}
