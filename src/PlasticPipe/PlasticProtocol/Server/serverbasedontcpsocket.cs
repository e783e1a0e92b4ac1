/*
 * Listens for client connections on a port over TCP or UDT, using a background accept thread. Each
 * accepted socket goes to a new ConnectionFromClient, built with the shared stub list and LZ4
 * buffer pool, which then processes that client's messages. Start launches the thread, which opens
 * the listener and blocks in an accept loop. Stop sets a lock-guarded stop flag, closes the
 * listener so the blocking accept fails, and joins the thread. The flag is what lets the loop
 * treat that failure as a normal exit. The TCP server can also be paused through INetworkControl.
 * ForRemoting builds a TCP instance for connections handed in through
 * AcceptMethodRequestFromRemoting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using PlasticPipe.Server;
using PlasticPipe.Udt;

namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// Besides IPlasticProtocolServer it implements INetworkControl and registers itself in Start,
    /// so outside code can pause it, resume it or mark it stopped.
    /// </summary>
    public class ServerBasedOnTcpSocket : IPlasticProtocolServer, INetworkControl
    {
        /// <summary>
        /// Sets only the stub list and buffer pool; mPort keeps its 7070 default, which is the port
        /// this instance's log lines show.
        /// </summary>
        public static ServerBasedOnTcpSocket ForRemoting(
            ConnectionFromClient.IStubList stubList,
            FlexibleBufferPool lz4BufferPool)
        {
            ServerBasedOnTcpSocket server = new ServerBasedOnTcpSocket();
            server.mStubList = stubList;
            server.mLz4BufferPool = lz4BufferPool;
            return server;
        }

        /// <summary>
        /// bRejectRemoteRequests becomes mbListenLocallyOnly, which makes StartListening bind to
        /// loopback and ignore bindTo and bReuseAddress.
        /// </summary>
        public static ServerBasedOnTcpSocket Create(
            ConnectionFromClient.IStubList stubList,
            FlexibleBufferPool lz4BufferPool,
            int port,
            SocketSettings socketSettings,
            bool bRejectRemoteRequests,
            IPAddress bindTo,
            bool bReuseAddress)
        {
            ServerBasedOnTcpSocket server = new ServerBasedOnTcpSocket();
            server.mStubList = stubList;
            server.mLz4BufferPool = lz4BufferPool;
            server.mPort = port;
            server.mSocketSettings = socketSettings;
            server.mbListenLocallyOnly = bRejectRemoteRequests;
            server.mBindTo = bindTo;
            server.mbReuseAddress = bReuseAddress;

            return server;
        }

        void IPlasticProtocolServer.Start()
        {
            // The listener is created on the new thread, so mListener stays null until ThreadProc
            // reaches StartListening; a failure to bind is only logged there and never reaches the
            // caller of Start.
            mThread = StartBackgroundThread(ThreadProc);
            NetworkControl.Register(this);
        }

        /// <summary>
        /// While paused the listener stays open and each connection it accepts is closed at once.
        /// </summary>
        void INetworkControl.PauseAccept()
        {
            // The field is volatile, so the accept thread reads the new value on its next accepted
            // connection without a lock.
            mbIsAcceptPaused = true;
        }

        void INetworkControl.RestartAccept()
        {
            mbIsAcceptPaused = false;
        }

        /// <summary>
        /// Only marks the stop; the listener is closed by IPlasticProtocolServer.Stop.
        /// </summary>
        void INetworkControl.Stop()
        {
            // A blocked AcceptSocket keeps waiting; the flag only changes how the next
            // SocketException in the loop is handled.
            StopServer();
        }

        void IPlasticProtocolServer.UpdateSocketSettings(SocketSettings socketSettings)
        {
            // AcceptLoop reads this once per accepted socket, so only connections accepted after
            // the update get the new settings.
            mSocketSettings = socketSettings;
            mLog.InfoFormat("Port: {0}. Updated socket settings", mPort);
        }

        void IPlasticProtocolServer.Stop()
        {
            mLog.InfoFormat("Stopping Port: {0}", mPort);
            // The flag must be set before mListener.Stop below, so the exception that Stop causes
            // in AcceptSocket counts as a normal shutdown rather than being logged as an error.
            StopServer();

            // Server has never been started
            if (mListener == null)
                return;

            if (!PlatformIdentifier.IsWindows())
            {
            // Sockets will be in TIME_WAIT state after closing until time expires.
            // Calling shutdown will allow the socket to be reused even in TIME_WAIT state,
            // needed if a new server instance is started in place of the one being stopped
                mListener.Server.Shutdown(SocketShutdown.Both);
            }

            // Closing the listener makes the blocked AcceptSocket on the accept thread throw,
            // which ends AcceptLoop.
            mListener.Stop();

            // Waits for the accept thread to leave AcceptLoop, so no further connection is
            // accepted after Stop returns.
            mThread.Join();
        }

        void IPlasticProtocolServer.SetCertificate(X509Certificate cert)
        {
            // mListener is non-null only once ThreadProc has started listening; only then is the
            // assignment logged.
            if (mListener != null)
                mLog.InfoFormat("Port: {0}. Assigned SSL certificate", mPort);

            // Each connection reads the certificate when it starts, so connections already running
            // keep the one they began with.
            mX509Certificate = cert;
        }

        /// <summary>
        /// Takes a socket accepted elsewhere, with its stream stack and capability bytes already
        /// read; it bypasses the accept loop, the pause flag and the socket settings.
        /// </summary>
        internal void AcceptMethodRequestFromRemoting(
            IServerSideSocket socket, StreamStack st, byte[] capabilityBytes, bool bStreamIsSsl, bool bIsTubeConnection)
        {
            ConnectionFromClient conn = ConnectionFromClient.Create(
                socket, mStubList, bIsTubeConnection, mLz4BufferPool);

            try
            {
                // The server certificate is offered only for a stream that is not already SSL.
                conn.BeginProcessMessagesFromRemotingMethodRequest(
                    st,
                    bStreamIsSsl ? null : mX509Certificate,
                    capabilityBytes,
                    null);
            }
            catch (Exception ex)
            {
                ((ConnectionFromClientList.IConnection)conn).FinishConn();

                // The exception is logged and swallowed after the connection is finished, so the
                // remoting caller never sees it.
                mLog.ErrorFormat(
                    "Exception caught in SocketServer. StartProcessMessage: {0} {1}", ex.GetType(), ex.Message);
            }
        }

        void ThreadProc()
        {
            try
            {
                // mListener is assigned here, on the accept thread; Stop uses it to tell whether
                // listening ever began.
                mListener = StartListening();

                // Applied only in local-only mode, the case where StartListening binds to
                // loopback.
                if (mbListenLocallyOnly)
                    EnableTcpFastPath.Enable(mListener.Server);

                AcceptLoop(mListener);
            }
            catch (Exception ex)
            {
                // Any failure to open the port, or any exception escaping AcceptLoop, ends this
                // thread, and this instance stops accepting on the port.
                mLog.ErrorFormat(
                    "Port: {0}. Something wrong happened and the server will stop listening in this port. {1}",
                    mPort, ex.Message);
            }
        }

        TcpListener StartListening()
        {
            TcpListener listener;

            // Local-only mode binds to IPv4 loopback, so only clients on the same machine can
            // connect, and the reuse-address option is not applied.
            if (mbListenLocallyOnly)
            {
                mLog.InfoFormat("Server listening locally on port {0}", mPort);
                listener = new TcpListener(IPAddress.Loopback, mPort);
            }
            else
            {
                // Specify host to listen on specific address
                listener = new TcpListener(mBindTo, mPort);
                // Set before listener.Start, which performs the bind, so it takes effect for this
                // bind.
                listener.Server.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress,
                    mbReuseAddress);
            }

            // Linger enabled with a zero timeout makes closing the listening socket abort at once
            // instead of waiting.
            listener.Server.LingerState = new LingerOption(true, 0);

            listener.Start();

            return listener;
        }

        void AcceptLoop(TcpListener listener)
        {
            // Runs until an exception breaks it; a paused server still accepts each client and
            // then drops it, so clients see the connection closed rather than refused.
            for (; ; )
            {
                try
                {
                    mLog.DebugFormat("port {0, 4} - Waiting to accept connection", mPort);

                    Socket socket = AcceptConnection(listener);

                    if (mbIsAcceptPaused)
                    {
                        socket.Close();
                        continue;
                    }

                    // With null settings the socket keeps only the options set in
                    // AcceptConnection.
                    if (mSocketSettings != null)
                        SocketSettings.ApplyToSocket(socket, mSocketSettings);

                    IServerSideSocket serverSideSocket = new ServerSideSocket(socket);

                    mLog.DebugFormat(
                        "conn {0,4}. port {1, 4}. Connection accepted from [{2}]",
                        serverSideSocket.GetSocketId(), mPort, serverSideSocket.GetClientAddress());

                    // StartProcessMessage catches its own failures, so a connection that fails to
                    // start does not end this loop.
                    StartProcessMessage(serverSideSocket);
                }
                catch (SocketException ex)
                {
                    // Expected after Stop has closed the listener: leave quietly, with no error
                    // logged.
                    if (IsServerStopped())
                        break;

                    mLog.ErrorFormat(
                        "Unexpected socket Exception caught in the accept loop. Finishing thread. {0} {1}",
                        ex.GetType(), ex.Message);

                    // Any other socket error is logged and also ends the loop, so the port stops
                    // accepting.
                    break;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Exception caught in the accept loop. Socket accept thread stopped: {0} {1}",
                        ex.GetType(), ex.Message);

                    // Non-socket errors end the loop too; only the SocketException path checks the
                    // stop flag.
                    break;
                }
            }

            mLog.Debug("Accept loop thread stopping");
        }

        Socket AcceptConnection(TcpListener listener)
        {
            // Blocks until a client connects or the listener is closed.
            Socket result = listener.AcceptSocket();
            try
            {
                // NoDelay turns off Nagle's algorithm, so small protocol messages are sent at once
                // rather than held back to be coalesced.
                result.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);

                // http://docs.microsoft.com/en-us/dotnet/api/system.net.sockets.lingeroption
                LingerOption lingerOption = new LingerOption(true, 3);
                // With linger on and a 3-second timeout, closing this socket blocks up to 3
                // seconds while unsent data is delivered.
                result.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error happened during accept connection: {0}", ex.Message);
                result.Close();
                // The socket is closed before rethrowing so it is not leaked; the rethrow lands in
                // AcceptLoop's catch blocks and ends the accept loop.
                throw;
            }
        }

        void StartProcessMessage(IServerSideSocket socket)
        {
            // false marks the connection as not a tube connection, unlike
            // AcceptMethodRequestFromRemoting, which passes the caller's flag.
            ConnectionFromClient conn = ConnectionFromClient.Create(socket, mStubList, false, mLz4BufferPool);

            try
            {
                // Tells the connection that this listener only takes loopback clients.
                if (mbListenLocallyOnly)
                    conn.ServerIsListeningLocallyOnly();

                conn.BeginProcessMessages(mX509Certificate);
            }
            catch (Exception ex)
            {
                ((ConnectionFromClientList.IConnection)conn).FinishConn();

                // FinishConn runs before logging; the exception is not rethrown, so the accept
                // loop keeps running.
                mLog.ErrorFormat(
                    "Exception caught in SocketServer. StartProcessMessage: {0} {1}", ex.GetType(), ex.Message);
            }
        }

        Thread StartBackgroundThread(ThreadStart task)
        {
            Thread result = new Thread(task);
            // A background thread, so the accept loop does not keep the process alive if Stop is
            // never called.
            result.IsBackground = true;
            result.Start();
            return result;
        }

        /// <summary>
        /// Read on the accept thread and written by both Stop paths, hence the lock.
        /// </summary>
        bool IsServerStopped()
        {
            lock (mServerStoppedLock)
            {
                return mbIsServerStopped;
            }
        }

        void StopServer()
        {
            lock (mServerStoppedLock)
            {
                // Only ever set to true; nothing here clears it, so a stopped instance stays
                // stopped.
                mbIsServerStopped = true;
            }
        }

        ConnectionFromClient.IStubList mStubList;

        TcpListener mListener;

        bool mbListenLocallyOnly;
        bool mbReuseAddress;
        IPAddress mBindTo;

        /// <summary>
        /// Guarded by mServerStoppedLock.
        /// </summary>
        bool mbIsServerStopped = false;
        volatile bool mbIsAcceptPaused;

        /// <summary>
        /// Default port, kept when no port is given, as with ForRemoting.
        /// </summary>
        int mPort = 7070;
        Thread mThread;
        SocketSettings mSocketSettings;
        FlexibleBufferPool mLz4BufferPool;

        X509Certificate mX509Certificate;
        /// <summary>
        /// Guards mbIsServerStopped only.
        /// </summary>
        object mServerStoppedLock = new object();
         
        static readonly ILog mLog = LogManager.GetLogger("networkserver");
    }

    /// <summary>
    /// UDT version of the same listener. It has no pause support, no INetworkControl registration
    /// and no local-only mode, and every connection is created with the tube flag set to false.
    /// </summary>
    public class ServerBasedOnUdtSocket : IPlasticProtocolServer
    {

        public static ServerBasedOnUdtSocket Create(
            ConnectionFromClient.IStubList stubList,
            FlexibleBufferPool lz4BufferPool,
            int port,
            SocketSettings socketSettings,
            IPAddress bindTo,
            bool bReuseAddress)
        {
            ServerBasedOnUdtSocket server = new ServerBasedOnUdtSocket();
            server.mStubList = stubList;
            server.mLz4BufferPool = lz4BufferPool;
            server.mPort = port;
            server.mSocketSettings = socketSettings;
            server.mBindTo = bindTo;
            server.mbReuseAddress = bReuseAddress;

            return server;
        }

        void IPlasticProtocolServer.Start()
        {
            // Unlike the TCP server it is not registered with NetworkControl, so only Stop can end
            // it.
            mThread = StartBackgroundThread(ThreadProc);
        }

        void IPlasticProtocolServer.UpdateSocketSettings(SocketSettings socketSettings)
        {
            mSocketSettings = socketSettings;
            mLog.InfoFormat("Port: {0}. Updated socket settings", mPort);
        }

        void IPlasticProtocolServer.Stop()
        {
            mLog.InfoFormat("Stopping Port: {0}", mPort);
            StopServer();

            // Server has never been started
            if (mUdtSocket == null)
                return;

            // Closing the listening socket ends the blocking Accept in AcceptLoop; because the
            // stop flag is set just before, a resulting SocketException ends the loop without an
            // error log.
            mUdtSocket.Close();

            // Waits for the accept thread to finish before Stop returns.
            mThread.Join();
        }

        void IPlasticProtocolServer.SetCertificate(X509Certificate cert)
        {
            if (mUdtSocket != null)
                mLog.InfoFormat("Port: {0}. Assigned SSL certificate", mPort);

            mX509Certificate = cert;
        }
        
        void ThreadProc()
        {
            try
            {
                // Assigned on the accept thread; Stop returns early while this is still null.
                mUdtSocket = StartListening();
                AcceptLoop(mUdtSocket);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Port: {0}. Something wrong happened and the server will stop listening in this port. {1}",
                    mPort, ex.Message);
            }
        }

        UdtSocket StartListening()
        {
            // An IPv4 (InterNetwork) stream socket, so mBindTo is bound as an IPv4 endpoint.
            UdtSocket udtSocket = new UdtSocket(AddressFamily.InterNetwork, SocketType.Stream);

            // Enabled before Bind, so the option applies to this bind.
            udtSocket.EnableSoReusePort();

            udtSocket.Bind(new IPEndPoint(mBindTo, mPort));

            // Allows a backlog of 10 pending connections.
            udtSocket.Listen(10);

            return udtSocket;
        }

        void AcceptLoop(UdtSocket listener)
        {
            for (; ; )
            {
                try
                {
                    mLog.DebugFormat("port {0, 4} - Waiting to accept connection", mPort);

                    UdtSocket socket = AcceptConnection(listener);

                    // As in the TCP server, settings are applied per accepted socket, so updates
                    // reach only later connections.
                    if (mSocketSettings != null)
                        SocketSettings.ApplyToUdtSocket(socket, mSocketSettings);

                    IServerSideSocket udtServerSocket = new UdtServerSocket(socket);

                    mLog.DebugFormat(
                        "conn {0,4}. port {1, 4}. Connection accepted from [{2}]",
                        udtServerSocket.GetSocketId(), mPort, udtServerSocket.GetClientAddress());

                    // Failures while starting a connection are caught inside StartProcessMessage
                    // and do not stop the loop.
                    StartProcessMessage(udtServerSocket);
                }
                catch (SocketException ex)
                {
                    // Expected after Stop has closed the socket: leave without logging an error.
                    if (IsServerStopped())
                        break;

                    mLog.ErrorFormat(
                        "Unexpected socket Exception caught in the accept loop. Finishing thread. {0} {1}",
                        ex.GetType(), ex.Message);

                    break;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Exception caught in the accept loop. Socket accept thread stopped: {0} {1}",
                        ex.GetType(), ex.Message);

                    break;
                }
            }

            mLog.Debug("Accept loop thread stopping");
        }

        UdtSocket AcceptConnection(UdtSocket listener)
        {
            // Blocks until a client connects or the listening socket is closed.
            UdtSocket result = listener.Accept();
            try
            {
                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error happened during accept connection: {0}", ex.Message);
                result.Close();
                throw;
            }
        }

        void StartProcessMessage(IServerSideSocket socket)
        {
            ConnectionFromClient conn = ConnectionFromClient.Create(socket, mStubList, false, mLz4BufferPool);

            try
            {
                // Receives the current certificate, which is null if none was set.
                conn.BeginProcessMessages(mX509Certificate);
            }
            catch (Exception ex)
            {
                ((ConnectionFromClientList.IConnection)conn).FinishConn();

                // Logged and swallowed after FinishConn, so the accept loop continues.
                mLog.ErrorFormat(
                    "Exception caught in SocketServer. StartProcessMessage: {0} {1}", ex.GetType(), ex.Message);
            }
        }

        Thread StartBackgroundThread(ThreadStart task)
        {
            Thread result = new Thread(task);
            // A background thread, so it does not keep the process alive.
            result.IsBackground = true;
            result.Start();
            return result;
        }

        bool IsServerStopped()
        {
            lock (mServerStoppedLock)
            {
                return mbIsServerStopped;
            }
        }

        void StopServer()
        {
            lock (mServerStoppedLock)
            {
                // Only ever set to true; once stopped, this instance stays stopped.
                mbIsServerStopped = true;
            }
        }

        ConnectionFromClient.IStubList mStubList;

        UdtSocket mUdtSocket;

        bool mbReuseAddress;
        IPAddress mBindTo;

        bool mbIsServerStopped = false;

        int mPort = 7070;
        Thread mThread;
        SocketSettings mSocketSettings;
        FlexibleBufferPool mLz4BufferPool;

        X509Certificate mX509Certificate;
        object mServerStoppedLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("networkserver");
    }
}
