/*
 * Answers network discovery probes on UDP port 20000 from a dedicated thread. Start launches
 * DoListen, which binds the socket and then receives datagrams one at a time, handling each on the
 * same thread. A payload equal byte for byte to GET_VERSION_COMMAND gets one ACK datagram per
 * configured endpoint, and anything else gets a NAK. Stop sets mbFinished and closes the socket
 * under lock(this). The blocked Receive then fails, and the catch in DoListen exits quietly
 * because the flag is set. mUdpSocket and mbFinished are set and cleared under that lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace Codice.CM.Server
{
    internal class AutoDiscoveryService
    {
        public static byte[] GET_VERSION_COMMAND = new byte[] { 3, 2, 3 };

        /// <summary>
        /// The version is echoed in every ACK reply, and a null or empty one is refused here.
        /// </summary>
        public AutoDiscoveryService(string serverVersion)
        {
            if (string.IsNullOrEmpty(serverVersion))
                throw new ArgumentException("serverVersion");

            mServerVersion = serverVersion;
        }

        public void Start()
        {
            ThreadStart ts = new ThreadStart(DoListen);
            // A foreground thread by default, so it keeps the process running until the listener
            // exits.
            Thread thread = new Thread(ts);
            thread.Start();
        }

        public void Stop()
        {
            lock (this)
            {
                // Set before closing, so the listener, woken by the failing Receive, can tell a
                // requested stop from a real error.
                mbFinished = true;

                if (mUdpSocket != null)
                {
                    mUdpSocket.Close();
                    mUdpSocket = null;
                }
            }
        }

        private void ProcessRequest(UdpClient client, byte[] receivedData, IPEndPoint remoteEndPoint)
        {
            mLog.DebugFormat("Received request from {0}", remoteEndPoint);

            try
            {
                ClientRequest request = GetClientRequest(receivedData);
                switch (request)
                {
                    case ClientRequest.Version:
                        SendVersion(remoteEndPoint, client, mServerVersion);
                        break;
                    default:
                        SendNack(remoteEndPoint, client);
                        break;
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Error listening for discovery service: " + ex.Message);
                mLog.Debug(ex.StackTrace);
            }
        }

        private void DoListen()
        {
            LoggerSetup.InitLogForAutoDiscoveryThread();

            try
            {
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, AUTODISCOVERY_PORT);

                // Binding and the finished check share the lock. If Stop ran before the bind, the
                // new socket is closed at once and the thread ends instead of listening on.
                lock (this)
                {
                    mUdpSocket = new UdpClient(localEndPoint);
                    if (mbFinished)
                    {
                        mUdpSocket.Close();
                        mUdpSocket = null;
                        return;
                    }
                }

                mLog.DebugFormat("AutoDiscovery::Service Listening {0}/UDP",
                    AUTODISCOVERY_PORT);

                while (true)
                {
                    // Receive overwrites this with the sender's address, which is where the reply
                    // is sent.
                    IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] receivedData;
                    try
                    {
                        receivedData = mUdpSocket.Receive(ref remoteEndPoint);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // A reset reported for an earlier reply does not end the listener.
                        continue;
                    }

                    lock (this)
                    {
                        // A datagram that arrives after Stop is dropped rather than answered.
                        if (mbFinished)
                            break;
                    }

                    // Requests are handled inline, so a slow reply delays the next Receive.
                    // ProcessRequest logs its own errors, so a failed reply does not end the loop.
                    ProcessRequest(mUdpSocket, receivedData, remoteEndPoint);
                }
            }
            catch (Exception ex)
            {
                lock (this)
                {
                    if (mbFinished)
                    {
                        mLog.InfoFormat("Auto discovery service is stopping");
                        return;
                    }
                }

                // Any other failure, such as a bind that throws, ends the service after a warning,
                // with no retry.
                mLog.WarnFormat(
                    "Could not setup the discovery server: {0}",
                    ex.Message);

                lock (this)
                {
                    if (mUdpSocket != null)
                    {
                        mUdpSocket.Close();
                        mUdpSocket = null;
                    }
                }
            }
        }

        private static void SendVersion(
            IPEndPoint remoteEndPoint,
            UdpClient socket,
            string serverVersion)
        {
            mLog.DebugFormat("Discovery from {0}/UDP", remoteEndPoint);

            if (ServerConf.Get().Port != null)
            {
                SendServerAndPort(
                    remoteEndPoint,
                    socket,
                    ServerConf.Get().GetServerName(),
                    ServerConf.Get().Port.Number,
                    serverVersion);
            }

            if (ServerConf.Get().SslPort != null)
            {
                SendServerAndPort(
                    remoteEndPoint,
                    socket,
                    "ssl://" + ServerConf.Get().GetServerName(),
                    ServerConf.Get().SslPort.Number,
                    serverVersion);
            }
        }

        private static void SendServerAndPort(
            IPEndPoint remoteEndPoint,
            UdpClient socket,
            string serverName,
            long port,
            string serverVersion)
        {
            // The reply is ACK, server name, port, version and a fixed token, separated by spaces.
            // For server srv on port 8087 it reads ACK srv 8087 followed by the version and the
            // token.
            byte[] sendBytes = Encoding.UTF8.GetBytes(
                string.Format("ACK {0} {1} {2} {3}",
                    serverName,
                    port,
                    serverVersion,
                    "Plastic"));

            socket.Send(sendBytes, sendBytes.Length, remoteEndPoint);
            mLog.DebugFormat(
                "Answering(ACK) {0} bytes to {1}", sendBytes.Length, remoteEndPoint);
        }

        private static void SendNack(IPEndPoint remoteEndPoint, UdpClient socket)
        {
            mLog.DebugFormat("Answering(NAK) to {0}",
                remoteEndPoint);

            byte[] sendBytes = Encoding.UTF8.GetBytes("NAK");

            socket.Send(sendBytes, sendBytes.Length, remoteEndPoint);
        }

        private static ClientRequest GetClientRequest(byte[] receivedData)
        {
            // Exact match only, so an empty, shorter or longer payload is unknown and gets a NAK.
            if (SequenceEqual(receivedData, GET_VERSION_COMMAND))
                return ClientRequest.Version;

            return ClientRequest.UnknownCommand;
        }

        private static bool SequenceEqual(
            System.Collections.Generic.IEnumerable<byte> sequence1,
            System.Collections.Generic.IEnumerable<byte> sequence2)
        {
            // Two nulls count as equal, and a single null does not.
            if ((sequence1 == null) && (sequence2 == null))
                return true;

            if ((sequence1 == null) || (sequence2 == null))
                return false;

            System.Collections.Generic.IEnumerator<byte> e2 =
                sequence2.GetEnumerator();

            // The MoveNext results are tracked, so sequences of different length never match.
            bool bHasNext2 = e2.MoveNext();

            foreach (byte b1 in sequence1)
            {
                if (!bHasNext2 || !b1.Equals(e2.Current))
                    return false;

                bHasNext2 = e2.MoveNext();
            }

            // True only when the second sequence also ran out. For example, {1, 2} against {1, 2,
            // 5} ends with bHasNext2 still true and returns false.
            return !bHasNext2;
        }

        private const int AUTODISCOVERY_PORT = 20000;
        private static Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("AutodiscoveryServer");

        UdpClient mUdpSocket ;
        string mServerVersion;
        bool mbFinished;
    }
}
