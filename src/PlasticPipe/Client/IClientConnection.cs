/*
 * Models a client connection with a control time, a liveness check, release, cancel and close, and
 * byte and millisecond counters for each direction. The creator opens a connection for a server
 * and pool within a timeout in milliseconds.
 */
using System;
using System.Net.Sockets;

namespace PlasticPipe.Client
{
    public interface IClientConnection
    {
        void SetControlTime(DateTime controlTime);
        DateTime GetControlTime();

        bool IsAlive();

        void Release();

        void Cancel();

        void Close();

        long GetSentBytes();
        long GetRecvBytes();

        long GetSentMsec();
        long GetRecvMsec();
    }

    public interface IConnectionCreator
    {
        IClientConnection CreateConnection(
            PlasticServer url, HostConnectionPool pool, int connTimeoutMillisec);
    }
}
