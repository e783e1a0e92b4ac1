/*
 * Holds per-socket tuning values and applies them to a TCP Socket or a UDT socket. Both paths turn
 * on linger with a zero timeout, then push each of the four values through a small setter that
 * skips -1, writes the option, reads it back and logs at debug level when the socket reports
 * something other than what was asked. Only ReceiveTimeout has a default, 10000 ms; the other
 * fields start at -1 and so leave the socket's own values untouched.
 */
using System.Net.Sockets;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public class SocketSettings
    {
        /// <summary>
        /// Milliseconds. -1 in any field means leave the socket as it is; 0 is still applied, and
        /// for a .NET Socket timeout 0 means no timeout.
        /// </summary>
        public int ReceiveTimeout = 10000;
        public int SendTimeout = -1;
        public int ReceiveBufferSize = -1;
        public int SendBufferSize = -1;

        internal static void ApplyToSocket(Socket socket, SocketSettings socketSettings)
        {
            // NoDelay disables Nagle's algorithm, so small writes are sent at once instead of
            // being coalesced.
            socket.SetSocketOption(SocketOptionLevel.Tcp,
                SocketOptionName.NoDelay, //Don't buffer, faster
                1);

            // Linger on with 0 seconds makes Close drop unsent data and reset the connection
            // instead of a graceful shutdown.
            LingerOption lingerOption = new LingerOption(true, 0);

            socket.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.Linger, lingerOption);

            // Each value is set on its own, so a value the socket adjusts only produces a debug
            // line and does not stop the remaining settings.
            SetSocketOption.Set(socket, SetSocketOption.Option.SendTimeout, socketSettings.SendTimeout);
            SetSocketOption.Set(socket, SetSocketOption.Option.ReceiveTimeout, socketSettings.ReceiveTimeout);

            SetSocketOption.Set(socket, SetSocketOption.Option.SendBufferSize, socketSettings.SendBufferSize);
            SetSocketOption.Set(socket, SetSocketOption.Option.ReceiveBufferSize, socketSettings.ReceiveBufferSize);
        }

        internal static void ApplyToUdtSocket(Udt.UdtSocket socket, SocketSettings socketSettings)
        {
            // Same linger rule as the TCP path, set through the UDT socket's own call; there is no
            // NoDelay step here.
            socket.SetLingerOption(new LingerOption(true, 0));

            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.SendTimeout, socketSettings.SendTimeout);
            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.ReceiveTimeout, socketSettings.ReceiveTimeout);

            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.SendBufferSize, socketSettings.SendBufferSize);
            SetUdtSocketOption.Set(
                socket, SetUdtSocketOption.Option.ReceiveBufferSize, socketSettings.ReceiveBufferSize);
        }

        static class SetSocketOption
        {
            internal static void Set(Socket socket, Option option, int value)
            {
                // -1 marks a value as not configured, so nothing is written or logged.
                if (value == -1)
                    return;

                int settedValue = -1;
                switch (option)
                {
                    case Option.SendTimeout:
                        socket.SendTimeout = value;
                        // Read back from the socket so that the check below compares against what
                        // the socket actually holds rather than what was requested.
                        settedValue = socket.SendTimeout;
                        break;
                    case Option.ReceiveTimeout:
                        socket.ReceiveTimeout = value;
                        settedValue = socket.ReceiveTimeout;
                        break;
                    case Option.SendBufferSize:
                        socket.SendBufferSize = value;
                        settedValue = socket.SendBufferSize;
                        break;
                    case Option.ReceiveBufferSize:
                        socket.ReceiveBufferSize = value;
                        settedValue = socket.ReceiveBufferSize;
                        break;
                }

                // A mismatch is logged, not thrown: e.g. asking for a 65536-byte buffer and
                // reading back another size logs both numbers and carries on.
                if (settedValue != value)
                    mLog.DebugFormat("Error setting {0} to socket. Tried to set {1} but value is {2}", option.ToString(), value, settedValue);
            }

            internal enum Option
            {
                SendTimeout,
                ReceiveTimeout,
                SendBufferSize,
                ReceiveBufferSize
            }

            static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        }

        static class SetUdtSocketOption
        {
            internal static void Set(Udt.UdtSocket socket, Option option, int value)
            {
                // As in SetSocketOption, -1 skips the option entirely.
                if (value == -1)
                    return;

                int settedValue = -1;
                switch (option)
                {
                    case Option.SendTimeout:
                        socket.SetSocketOption(Udt.Internal.UDTOpt.UDT_SNDTIMEO, value);
                        // Each value is read back through GetSocketOption with the same UDT option
                        // code, so the comparison below sees what the library holds.
                        settedValue = socket.GetSocketOption(Udt.Internal.UDTOpt.UDT_SNDTIMEO);
                        break;
                    case Option.ReceiveTimeout:
                        socket.SetSocketOption(Udt.Internal.UDTOpt.UDT_RCVTIMEO, value);
                        settedValue = socket.GetSocketOption(Udt.Internal.UDTOpt.UDT_RCVTIMEO);
                        break;
                    case Option.SendBufferSize:
                        socket.SetSocketOption(Udt.Internal.UDTOpt.UDT_SNDBUF, value);
                        settedValue = socket.GetSocketOption(Udt.Internal.UDTOpt.UDT_SNDBUF);
                        break;
                    case Option.ReceiveBufferSize:
                        socket.SetSocketOption(Udt.Internal.UDTOpt.UDT_RCVBUF, value);
                        settedValue = socket.GetSocketOption(Udt.Internal.UDTOpt.UDT_RCVBUF);
                        break;
                }

                // Mismatches are only logged at debug level, as in the TCP setter.
                if (settedValue != value)
                    mLog.DebugFormat("Error setting {0} to socket. Tried to set {1} but value is {2}", option.ToString(), value, settedValue);
            }

            internal enum Option
            {
                SendTimeout,
                ReceiveTimeout,
                SendBufferSize,
                ReceiveBufferSize
            }

            static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        }
    }
}
