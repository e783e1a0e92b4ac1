using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Client
{
    /// <summary>
    /// A TcpClient that is connected with an optional timeout, has keep-alive set, and remembers
    /// the host name it was opened for.
    /// </summary>
    public class ReusableTcpClient : TcpClient
    {
        public static ReusableTcpClient ConnectTo(
            IPAddress ipAddress,
            int port,
            string host,
            int connTimeoutMillisec)
        {
            ReusableTcpClient client = new ReusableTcpClient();

            // The fast path is applied to the socket before connecting, since it is configured on
            // an unconnected socket.
            if (BuildPlasticServer.IsLocalOnlyServer(host))
                EnableTcpFastPath.Enable(client.Client);

            // A timeout of 0 means a blocking connect with the system default timeout.
            if (connTimeoutMillisec == 0)
                client.Connect(ipAddress, port);
            else
                client.ConnectWithTimeout(ipAddress, port, host, connTimeoutMillisec);

            client.KeepAlive();

            client.mHost = host;
            return client;
        }

        public bool IsAlive()
        {
            // This method doesn't call the Socket.Connected property because it is not suitable for detecting if the
            // connection has been closed on the server side. For example, if you are connected to the server, the server
            // shuts down, and you call Socket.Connected, it returns ‘True’. Instead, Socket.Connected allows you to
            // determine the status of the last I/O operation, which is a significant difference.
            // https://docs.microsoft.com/en-us/dotnet/framework/network-programming/how-to-determine-whether-a-socket-is-connected
            return !Client.Poll(0, SelectMode.SelectRead);
        }

        internal string Host
        {
            get { return mHost; }
        }

        void KeepAlive()
        {
            //NOTE: Added because sometimes firewalls or routers close connections because there is no traffic
            //with a message like ConnectionReset or ConnectionAborted.
            //See this: http://blogs.msdn.com/b/paolo/archive/2004/10/01/236099.aspx
            const int KeepAliveTimeMilliseconds = 30000;
            const int KeepAliveIntervalMilliseconds = 15000;

            try
            {
                byte[] inOptionValues = GetKeepAliveOptions(
                    true, KeepAliveTimeMilliseconds, KeepAliveIntervalMilliseconds);

                byte[] outOptionValues = BitConverter.GetBytes(0);

                Client.IOControl(
                    IOControlCode.KeepAliveValues,
                    inOptionValues,
                    outOptionValues);
            }
            catch (Exception ex)
            {
                //NOTE: The code now works in Unix too, perhaps it didn't by the time it was first written
                //but we keep checking the error if it comes up for any reason.

                mLog.WarnFormat(
                    "Keep alive cannot be set because it's not supported. Error:{0} {1}",
                    ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// This builds the 12-byte tcp_keepalive structure: on/off, time and interval as
        /// native-endian uints. For example, (true, 30000, 15000) gives 01000000 30750000 983A0000
        /// on little-endian.
        /// </summary>
        byte[] GetKeepAliveOptions(bool enabled, int keepAliveTime, int keepAliveInterval)
        {
            byte[] aKeepAliveOptions = new byte[Marshal.SizeOf(typeof(uint)) * 3];

            uint onOff = enabled ? (uint)1 : (uint)0;
            BitConverter.GetBytes(onOff).CopyTo(aKeepAliveOptions, 0);
            BitConverter.GetBytes((uint)keepAliveTime).CopyTo(aKeepAliveOptions, Marshal.SizeOf(typeof(uint)));
            BitConverter.GetBytes((uint)keepAliveInterval).CopyTo(aKeepAliveOptions, Marshal.SizeOf(typeof(uint)) * 2);

            return aKeepAliveOptions;
        }

        void ConnectWithTimeout(IPAddress ipAddress, int port, string host, int timeout)
        {
            //NOTE: All this because in OSX the connect with timeout returns host unreachable until you open a browser
            if (PlatformIdentifier.IsMac() && host == "localhost")
                ipAddress = IPAddress.Loopback;

            int timestamp = Environment.TickCount;
            IAsyncResult result = BeginConnect(ipAddress, port, null, null);
            // On timeout the pending BeginConnect is not ended. The Close below aborts it.
            bool success = result.AsyncWaitHandle.WaitOne(timeout, true);

            if (success)
                EndConnect(result);

            // Connected is checked rather than success, so a connect that completes within the
            // timeout but fails still ends in the exception below.
            if (!Connected)
            {
                Close();

                string error = string.Format(
                    "Can't connect to [{0}:{1}] after {2} ms. " +
                    "To increase the timeout set SocketConnectTimeoutMillisec in client.conf. " +
                    "Configure server.conf if the timeout happens during push/pull",
                    host, port, Environment.TickCount - timestamp);

                mLog.Error(error);

                // The exception carries SocketError.TimedOut, so retry logic sees it as a
                // SocketException with that code.
                throw new PlasticTimeoutSocketException(error);
            }
        }

        class PlasticTimeoutSocketException : SocketException
        {
            public override string Message { get { return mMessage; } }

            public PlasticTimeoutSocketException(string message) : base((int)SocketError.TimedOut)
            {
                mMessage = message;
            }

            string mMessage;
        }

        string mHost;

        static readonly ILog mLog = LogManager.GetLogger("ConnectionCreator");
    }
}
