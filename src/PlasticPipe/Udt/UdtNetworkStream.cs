/*
 * Presents a UdtSocket as a forward-only System.IO.Stream so that stream-based code can use it.
 * Read, Write and the asynchronous read pair pass straight to the socket's receive and send calls.
 * Length, Position, Seek and SetLength throw NotSupportedException, and Flush does nothing.
 */
using System;
using System.IO;

namespace PlasticPipe.Udt {

    internal class UdtNetworkStream : Stream
    {
        UdtSocket mSocket;

        public UdtNetworkStream(UdtSocket socket)
        {
            mSocket = socket;
        }

        /// <summary>
        /// Always reported as readable and writable, whatever state the socket is in.
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// This class buffers nothing, so there is nothing to flush here.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Only reads have an asynchronous override; BeginWrite and EndWrite fall back to the base
        /// Stream implementation.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return mSocket.BeginReceive(buffer, offset, count, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return mSocket.EndReceive(asyncResult);
        }

        /// <summary>
        /// Returns whatever count the socket's Receive call returns, with no extra handling here.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return mSocket.Receive(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mSocket.Send(buffer, offset, count);
        }
    }
}
