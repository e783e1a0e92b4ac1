/*
 * Adapts a UDT socket to IServerSideSocket so the server can handle it like a TCP connection.
 * Reads go through a UdtNetworkStream with a TrafficControlStream on top, and that traffic stream
 * supplies the byte and time counters. CreateNetworkStream must be called first, since
 * BeginReceive, EndReceive and the counters all use the streams it creates.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.LogWrapper;
using PlasticPipe.Udt;

namespace PlasticPipe.Server
{
    public class UdtServerSocket : IServerSideSocket
    {
        internal UdtServerSocket(UdtSocket socket)
        {
            mSocket = socket;
            // Uses its own static counter, so ids start at 1 independently of ServerSideSocket's.
            mSocketId = Interlocked.Increment(ref ConnectionCount);
        }

        void IServerSideSocket.BeginReceive(
            byte[] buffer, AsyncCallback OnMessageReceived)
        {
            // Goes through the network stream rather than the socket, which is why
            // CreateNetworkStream has to have run.
            mNetworkStream.BeginRead(
                buffer, 0, 0, OnMessageReceived, null);
        }

        void IServerSideSocket.EndReceive(IAsyncResult ar, out SocketError errorCode)
        {
            // Always reports Success; any failure can only surface as an exception from EndRead.
            errorCode = SocketError.Success;
            mNetworkStream.EndRead(ar);
        }

        bool IServerSideSocket.IsAlive()
        {
            // Liveness is whatever the UDT socket reports as connected; there is no poll and no
            // closed flag here.
            return mSocket.IsConnected();
        }

        IPAddress IServerSideSocket.GetClientAddress()
        {
            // Cached after the first non-null lookup, as in the TCP wrapper; a null result is
            // retried on the next call.
            if (mIPAddress != null)
                return mIPAddress;

            IPEndPoint remoteIp = mSocket.RemoteEndPoint;

            if (remoteIp == null)
                return null;

            mIPAddress = remoteIp.Address;

            return remoteIp.Address;
        }

        string IServerSideSocket.GetLocalEndPoint()
        {
            try
            {
                IPEndPoint localIp = mSocket.LocalEndPoint;

                if (localIp == null)
                    return string.Empty;

                return localIp.Address + ":" + localIp.Port;
            }
            catch (Exception)
            {
                // nothing to do. No logging because this is
                // being called everytime there's a message received
                // from the channel, so one single udt exception will create
                // a flurry of exceptions
                return string.Empty;
            }
        }

        StreamStack IServerSideSocket.CreateNetworkStream()
        {
            mNetworkStream = new UdtNetworkStream(mSocket);
            // Both streams are kept in fields: BeginReceive reads from the network stream and the
            // counters from the traffic stream.
            mTrafficStream = new TrafficControlStream(mNetworkStream);

            StreamStack stack = new StreamStack();

            stack.Stack(mNetworkStream);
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

        void IServerSideSocket.Close()
        {
            // There is no closed flag, so every call reaches the UDT socket's Close.
            mSocket.Close();
        }

        long IServerSideSocket.GetWriteTime()
        {
            return mTrafficStream.GetWriteTime();
        }

        long IServerSideSocket.GetReadTime()
        {
            return mTrafficStream.GetReadTime();
        }

        long IServerSideSocket.GetSocketId()
        {
            return mSocketId;
        }

        UdtNetworkStream mNetworkStream;

        TrafficControlStream mTrafficStream;
        UdtSocket mSocket;
        IPAddress mIPAddress;
        long mSocketId;

        static long ConnectionCount = 0;
    }
}
