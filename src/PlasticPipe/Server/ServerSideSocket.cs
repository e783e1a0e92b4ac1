/*
 * Wraps an accepted TCP Socket behind IServerSideSocket. It gives each connection an id, answers
 * liveness and endpoint queries, builds the stream stack the connection reads and writes through,
 * and reports traffic counters taken from the TrafficControlStream at the top of that stack.
 * CreateNetworkStream must run before any of the byte or time counters, because they read the
 * stream it creates. Close is guarded by a flag, so a second call returns at once and IsAlive
 * reports false afterwards without touching the socket.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Server
{
    public class ServerSideSocket : IServerSideSocket
    {
        public ServerSideSocket(Socket socket)
        {
            mSocket = socket;
            // Interlocked gives ids 1, 2, 3 and so on across threads; the counter is separate from
            // UdtServerSocket's, so ids are unique only within this type.
            mSocketId = Interlocked.Increment(ref ConnectionCount);
            // Captured here so that RestoreReceiveTimeout returns to the timeout the socket had
            // when it was wrapped, whatever SetSmallReceiveTimeout changed in between.
            mDefaultReceiveTimeout = mSocket.ReceiveTimeout;
        }

        void IServerSideSocket.BeginReceive(byte[] buffer, AsyncCallback OnMessageReceived)
        {
            // A zero-byte receive completes when data arrives but consumes none of it, so the
            // callback learns the connection is readable and the bytes stay for the stream stack.
            mSocket.BeginReceive(buffer, 0, 0, 0, OnMessageReceived, null);
        }

        void IServerSideSocket.EndReceive(IAsyncResult ar, out SocketError errorCode)
        {
            mSocket.EndReceive(ar, out errorCode);
        }

        bool IServerSideSocket.IsAlive()
        {
            if (mIsClosed)
                return false;

            // Poll in read mode is true when data is waiting or the peer has closed; with nothing
            // Available, only the closed case remains, so the pair is read as a dead connection.
            bool part1 = mSocket.Poll(0, SelectMode.SelectRead);
            bool part2 = (mSocket.Available == 0);

            if (part1 && part2)
                return false;

            return true;
        }

        IPAddress IServerSideSocket.GetClientAddress()
        {
            // The address is cached after the first successful lookup; a null result is not
            // cached, so later calls try again.
            if (mIPAddress != null)
                return mIPAddress;

            IPEndPoint remoteIp = mSocket.RemoteEndPoint as IPEndPoint;

            if (remoteIp == null)
                return null;

            mIPAddress = remoteIp.Address;

            return remoteIp.Address;
        }

        string IServerSideSocket.GetLocalEndPoint()
        {
            try
            {
                IPEndPoint localIp = mSocket.LocalEndPoint as IPEndPoint;

                if (localIp == null)
                    return string.Empty;

                return localIp.Address + ":" + localIp.Port;
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Can't retrieve local end point. {0}", ex.Message);
                return string.Empty;
            }
        }

        StreamStack IServerSideSocket.CreateNetworkStream()
        {
            StreamStack stack = new StreamStack();

            stack.Stack(new NetworkStream(mSocket));

            // Kept in a field because the counter methods read it; it wraps the NetworkStream and
            // sits on top of the stack.
            mTrafficStream = new TrafficControlStream(stack.Top());
            stack.Stack(mTrafficStream);

            return stack;
        }

        long IServerSideSocket.GetReadBytes()
        {
            return mTrafficStream.GetReadBytes();
        }

        long IServerSideSocket.GetWrittenBytes()
        {
            return mTrafficStream.GetWrittenBytes();
        }

        long IServerSideSocket.GetReadTime()
        {
            return mTrafficStream.GetReadTime();
        }

        long IServerSideSocket.GetWriteTime()
        {
            return mTrafficStream.GetWriteTime();
        }

        void IServerSideSocket.Close()
        {
            if (mIsClosed)
                return;

            // Set before closing so that repeat calls return at once.
            mIsClosed = true;

            try
            {
                // As in GitTcpServer, Shutdown runs only off Windows; Close runs even when it throws.
                if (!PlatformIdentifier.IsWindows())
                    mSocket.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                mSocket.Close();
            }
        }

        long IServerSideSocket.GetSocketId()
        {
            return mSocketId;
        }

        internal void SetSmallReceiveTimeout()
        {
            // 50 ms; paired with RestoreReceiveTimeout, which puts back the value captured in the
            // constructor.
            mSocket.ReceiveTimeout = 50;
        }

        internal void RestoreReceiveTimeout()
        {
            mSocket.ReceiveTimeout = mDefaultReceiveTimeout;
        }

        static long ConnectionCount = 0;

        int mDefaultReceiveTimeout;

        bool mIsClosed;
        Socket mSocket;
        TrafficControlStream mTrafficStream;
        IPAddress mIPAddress;
        long mSocketId;

        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
