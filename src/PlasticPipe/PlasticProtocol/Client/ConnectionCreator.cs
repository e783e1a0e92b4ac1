/*
 * Opens a client connection to a server over one of three transports and wraps it in a layered
 * stream connection for the protocol client. CreateConnection picks the transport: tube servers
 * get a tube data connection with SSL stacked on it, the TCP and SSL protocols get a TCP client,
 * and any other protocol gets a Udt socket. Each socket is wrapped in an ISocket adapter, so
 * PlasticProtoSocketConnection can close and probe any of them the same way. The raw stream is
 * layered as a traffic counter, an optional SSL stream and a pooled buffered stream. The
 * connection then tracks pool release or cancellation, call context, control time and traffic
 * counters until Close shuts the stack and then the socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.Client;
using PlasticPipe.Tube;

namespace PlasticPipe.PlasticProtocol.Client
{
    /// <summary>
    /// The DNS resolver is the only instance state, and every transport resolves the host name
    /// through it before connecting.
    /// </summary>
    public class ConnectionCreator : PlasticPipe.Client.IConnectionCreator
    {
        public ConnectionCreator(DnsResolveNameToIp dnsNameToIp)
        {
            mDnsNameToIp = dnsNameToIp;
        }

        IClientConnection IConnectionCreator.
            CreateConnection(
                PlasticServer plasticServer,
                HostConnectionPool pool,
                int connTimeoutMillisec)
        {
            // The start time is taken before the try, so the failure log can also report how long
            // the attempt ran before it threw.
            int startOperationTime = Environment.TickCount;
            try
            {
                // Tube servers return here directly, so their setup time reaches the log only if
                // they fail, through the catch below.
                if (plasticServer.IsTube)
                    return ConnectToTube(
                        plasticServer, pool, connTimeoutMillisec);

                IClientConnection result;

                // SslProtocol also gets a plain TCP connection here, because Create stacks no SSL
                // layer on it.
                if (plasticServer.Protocol == PlasticProtocols.TcpProtocol ||
                    plasticServer.Protocol == PlasticProtocols.SslProtocol)
                    result = ConnectToTcpServer(
                        plasticServer.Host, plasticServer.Port, pool, connTimeoutMillisec);
                else
                    result = ConnectToUdtServer(
                        plasticServer.Host, plasticServer.Port, pool, connTimeoutMillisec);

                mLog.DebugFormat("Create connection to {0} took {1} ms",
                    plasticServer.OriginalUrl, Environment.TickCount - startOperationTime);
                return result;
            }
            catch (Exception)
            {
                mLog.DebugFormat("Failed to create connection to {0}. {1} ms",
                    plasticServer.OriginalUrl, Environment.TickCount - startOperationTime);
                // A bare throw rethrows the original exception with its stack trace once the
                // elapsed time is logged.
                throw;
            }
        }

        IClientConnection ConnectToTcpServer(
            string host,
            int port,
            HostConnectionPool pool,
            int connTimeoutMillisec)
        {
            // The resolved address is the one connected to, and the original host name is passed
            // along with it.
            ReusableTcpClient reusableTcp = ReusableTcpClient.ConnectTo(
                mDnsNameToIp.Resolve(host), port, host, connTimeoutMillisec);

            return PlasticProtoSocketConnection.Create(
                pool, new ReusableTcpClientAdapter(reusableTcp), reusableTcp.GetStream());
        }

        IClientConnection ConnectToUdtServer(
            string host,
            int port,
            HostConnectionPool pool,
            int connTimeoutMillisec)
        {
            // The Udt socket is created with the IPv4 address family, and the endpoint is built
            // from the resolved address.
            Udt.UdtSocket reusableUdt = new Udt.UdtSocket(
                AddressFamily.InterNetwork, SocketType.Stream);

            reusableUdt.Connect(
                new IPEndPoint(mDnsNameToIp.Resolve(host), port), connTimeoutMillisec);

            return PlasticProtoSocketConnection.Create(
                pool, new UdtSocketAdapter(reusableUdt),
                new Udt.UdtNetworkStream(reusableUdt));
        }

        IClientConnection ConnectToTube(
            PlasticServer plasticServer,
            HostConnectionPool pool,
            int connTimeoutMillisec)
        {
            string remoteHost;
            // The tube data connection reports remoteHost through the out parameter, and that
            // name, not plasticServer.Host, is the one the SSL handshake in CreateSsl uses.
            ReusableTcpClient reusableTcp = TubeDataConnection.CreateTubeDataConnection(
                plasticServer, connTimeoutMillisec, mDnsNameToIp, out remoteHost);

            return PlasticProtoSocketConnection.CreateSsl(
                pool, new ReusableTcpClientAdapter(reusableTcp), reusableTcp.GetStream(), remoteHost);
        }

        readonly DnsResolveNameToIp mDnsNameToIp;

        /// <summary>
        /// Exposes a TCP client through the two-method ISocket interface, so the connection can
        /// close and probe it just as it does a Udt socket.
        /// </summary>
        public class ReusableTcpClientAdapter :
            PlasticProtoSocketConnection.ISocket
        {
            public ReusableTcpClientAdapter(ReusableTcpClient client)
            {
                mClient = client;
            }

            void PlasticProtoSocketConnection.ISocket.Close()
            {
                mClient.Close();
            }

            bool PlasticProtoSocketConnection.ISocket.IsAlive()
            {
                return mClient.IsAlive();
            }

            ReusableTcpClient mClient;
        }

        class UdtSocketAdapter :
            PlasticProtoSocketConnection.ISocket
        {
            internal UdtSocketAdapter(Udt.UdtSocket socket)
            {
                mSocket = socket;
            }

            void PlasticProtoSocketConnection.ISocket.Close()
            {
                mSocket.Close();
            }

            bool PlasticProtoSocketConnection.ISocket.IsAlive()
            {
                // For a Udt socket, being alive means its connected state.
                return mSocket.IsConnected();
            }

            Udt.UdtSocket mSocket;
        }

        // Connection implementation of the plastic protocol
        public sealed class PlasticProtoSocketConnection : ClientTransport.IPlasticProtocolClientConnection, IClientConnection
        {
            /// <summary>
            /// The only socket operations the connection needs are closing and a liveness probe, so
            /// any transport can be plugged in through these two methods.
            /// </summary>
            public interface ISocket
            {
                void Close();
                bool IsAlive();
            }

            /// <summary>
            /// Builds the plain stack: the traffic counter over the network stream, then a buffered
            /// stream of BUFFER_SIZE over the counter, with its buffer taken from the shared pool.
            /// </summary>
            public static PlasticProtoSocketConnection Create(
                HostConnectionPool pool,
                ISocket socket,
                Stream networkStream)
            {
                PlasticProtoSocketConnection result = new PlasticProtoSocketConnection(
                    pool, socket, networkStream);

                result.mStreamStack = new StreamStack();
                result.mStreamStack.Stack(result.mTrafficControlStream);
                result.mStreamStack.Stack(
                    PlasticBufferedStream.WithBufferPool(
                        result.mTrafficControlStream,
                        Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                        BUFFER_SIZE));

                return result;
            }

            internal static PlasticProtoSocketConnection CreateSsl(
                HostConnectionPool pool,
                ISocket socket,
                Stream networkStream,
                string remoteHost)
            {
                PlasticProtoSocketConnection result = new PlasticProtoSocketConnection(
                    pool, socket, networkStream);

                // mAuthSslTime spans building the stack, the SSL handshake and adding the buffered
                // layer.
                int startOperationTime = Environment.TickCount;

                result.mStreamStack = new StreamStack();
                result.mStreamStack.Stack(result.mTrafficControlStream);

                // SSL runs over the traffic counter, so the counters measure the bytes beneath the
                // SSL layer and the buffered stream sits above SSL.
                Stream sslStream = PlasticPipe.Client.ConnectClientSsl.Connect(
                    result.mTrafficControlStream,
                    remoteHost,
                    false);

                result.mStreamStack.Stack(sslStream);
                result.mStreamStack.Stack(
                    PlasticBufferedStream.WithBufferPool(
                        sslStream,
                        Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                        BUFFER_SIZE));

                result.mAuthSslTime = Environment.TickCount - startOperationTime;

                return result;
            }

            bool ClientTransport.IPlasticProtocolClientConnection.IsNewlyCreated()
            {
                // Returns true only on the first call after construction and false on every later
                // call, because the flag is cleared after it is read.
                bool result = mbNewlyCreated;
                mbNewlyCreated = false;
                return result;
            }

            void ClientTransport.IPlasticProtocolClientConnection.SetCallContextSentToServer(
                Guid currentTransaction, 
                CmCallContext.SecurityContext securityCtx, 
                Credentials creds,
                string importAuthor)
            {
                // Each call replaces any context stored before, and GetCallContext returns the
                // latest one.
                mCtxSentToServer = new ClientTransport.CallContextDataSentToServer(
                    currentTransaction, securityCtx, creds, importAuthor);
            }

            ClientTransport.CallContextDataSentToServer ClientTransport.IPlasticProtocolClientConnection.GetCallContext()
            {
                return mCtxSentToServer;
            }

            void ClientTransport.IPlasticProtocolClientConnection.StackStream(Func<Stream, Stream> CreateStreamAction)
            {
                // if the buffered stream is in the middle, avoid losing the buffer
                bool isBufferedStreamTop = false;

                // Example: with the stack traffic, buffered, the buffered layer's buffer is
                // released and the layer removed, the new stream wraps traffic, and a fresh
                // buffered layer goes on top, giving traffic, new, buffered.
                if (mStreamStack.Top() is PlasticBufferedStream)
                {
                    ((PlasticBufferedStream)mStreamStack.Top()).EnsureBufferReleased();
                    mStreamStack.Unstack();
                    isBufferedStreamTop = true;
                }

                Stream newStream = CreateStreamAction(mStreamStack.Top());

                mStreamStack.Stack(newStream);

                if (isBufferedStreamTop)
                    mStreamStack.Stack(
                        PlasticBufferedStream.WithBufferPool(
                            newStream,
                            Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                            BUFFER_SIZE));

                // The cached reader and writer were built over the old stack, so they are dropped
                // and rebuilt on next use.
                mReader = null;
                mWriter = null;
            }

            PlasticBinaryReader ClientTransport.IPlasticProtocolClientConnection.GetReader()
            {
                // The reader is created on first use and reused until StackStream or nothing else
                // resets it.
                if (mReader == null)
                    mReader = new PlasticBinaryReader(mStreamStack);

                return mReader;
            }

            PlasticBinaryWriter ClientTransport.IPlasticProtocolClientConnection.GetWriter()
            {
                if (mWriter == null)
                    mWriter = new PlasticBinaryWriter(mStreamStack);

                return mWriter;
            }

            void IClientConnection.SetControlTime(DateTime controlTime)
            {
                mControlTime = controlTime;
            }

            DateTime IClientConnection.GetControlTime()
            {
                return mControlTime;
            }

            bool IClientConnection.IsAlive()
            {
                // A canceled connection reports itself dead without asking the socket.
                if (mCanceled)
                    return false;

                return mSocket.IsAlive();
            }

            void IClientConnection.Release()
            {
                // A canceled connection has already been counted out of the pool by Cancel, so it
                // is not handed back.
                if (mCanceled)
                    return;

                mPool.ReleaseConnection(this);
            }

            void IClientConnection.Cancel()
            {
                // A second Cancel must not count the connection out of the pool twice.
                if (mCanceled)
                    return;

                mPool.CancelConnection(this);
                mCanceled = true;
            }

            void IClientConnection.Close()
            {
                // The pooled buffer is released before the streams close, and the socket is closed
                // only after the stack; a null stack or null socket is skipped.
                if (mStreamStack != null)
                {
                    PlasticBufferedStream bufferedStream =
                        mStreamStack.GetStream(typeof(PlasticBufferedStream))
                            as PlasticBufferedStream;

                    if (bufferedStream != null)
                        bufferedStream.EnsureBufferReleased();

                    mStreamStack.Close();
                }

                if (mSocket == null)
                    return;

                mSocket.Close();
            }

            long IClientConnection.GetSentBytes()
            {
                // The counters come from the traffic control stream at the base of the stack, so
                // layers stacked later through StackStream are counted as well.
                return mTrafficControlStream.GetWrittenBytes();
            }

            long IClientConnection.GetRecvBytes()
            {
                return mTrafficControlStream.GetReadBytes();
            }

            long IClientConnection.GetSentMsec()
            {
                return mTrafficControlStream.GetWriteTime();
            }

            long IClientConnection.GetRecvMsec()
            {
                return mTrafficControlStream.GetReadTime();
            }

            /// <summary>
            /// Starts true so that the first IsNewlyCreated call after construction reports a fresh
            /// connection.
            /// </summary>
            volatile bool mbNewlyCreated = true;
            volatile ClientTransport.CallContextDataSentToServer mCtxSentToServer;

            PlasticProtoSocketConnection(
                HostConnectionPool pool,
                ISocket socket,
                Stream networkStream)
            {
                mPool = pool;
                mSocket = socket;
                // Control time starts as the local time at creation, until SetControlTime replaces
                // it.
                mControlTime = System.DateTime.Now;
                mTrafficControlStream = new TrafficControlStream(networkStream);
            }

            HostConnectionPool mPool;
            DateTime mControlTime;
            ISocket mSocket;
            /// <summary>
            /// Set by Cancel, and it turns IsAlive to false and Release into a no-op.
            /// </summary>
            bool mCanceled = false;

            PlasticBinaryReader mReader = null;
            PlasticBinaryWriter mWriter = null;
            StreamStack mStreamStack;

            TrafficControlStream mTrafficControlStream;
            int mAuthSslTime = 0;

            /// <summary>
            /// 2 * 1024 * 1024 gives 2,097,152 bytes for each buffered layer.
            /// </summary>
            const int BUFFER_SIZE = 2 * 1024 * 1024;
        }

        /// <summary>
        /// A single static logger is shared by every instance and every connection.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("ConnectionCreator");
    }
}
