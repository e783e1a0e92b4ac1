/*
 * Wraps a server-side socket. It offers asynchronous receive through BeginReceive and EndReceive,
 * which reports a SocketError, plus client and local endpoints, a stream stack, byte and time
 * counters for each direction, liveness, close and an id.
 */
using System;
using System.Net.Sockets;

namespace PlasticPipe.Server
{
    public interface IServerSideSocket
    {
        void BeginReceive(byte[] buffer, AsyncCallback callback);

        void EndReceive(
            IAsyncResult ar, out SocketError errorCode);

        bool IsAlive();

        System.Net.IPAddress GetClientAddress();

        string GetLocalEndPoint();

        StreamStack CreateNetworkStream();

        long GetWrittenBytes();

        long GetReadBytes();

        long GetWriteTime();

        long GetReadTime();

        void Close();

        long GetSocketId();
    }
}
