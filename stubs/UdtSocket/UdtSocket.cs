// Stands in for the UDT socket (PlasticPipe.Udt.UdtSocket) over the native UDT library. No UDT
// library is served by any package registry, so this plain stand-in refuses to open a socket:
// a UDT endpoint or a udt:// connection fails with a clear message, TCP and SSL are unaffected.
using System;
using System.Net;
using System.Net.Sockets;

namespace PlasticPipe.Udt
{
    /// <summary>
    /// A UDT socket that cannot be opened: the constructor throws NotSupportedException.
    /// </summary>
    public class UdtSocket
    {
        public UdtSocket(AddressFamily addressFamily, SocketType socketType)
        {
            throw new NotSupportedException(NOT_AVAILABLE);
        }

        public IPEndPoint LocalEndPoint { get { throw NotAvailable(); } }

        public IPEndPoint RemoteEndPoint { get { throw NotAvailable(); } }

        public void EnableSoReusePort() { throw NotAvailable(); }

        public void Bind(IPEndPoint endPoint) { throw NotAvailable(); }

        public void Listen(int backlog) { throw NotAvailable(); }

        public UdtSocket Accept() { throw NotAvailable(); }

        public void Connect(IPEndPoint endPoint, int timeoutMillisec) { throw NotAvailable(); }

        public bool IsConnected() { return false; }

        public int Send(byte[] buffer, int offset, int count) { throw NotAvailable(); }

        public int Receive(byte[] buffer, int offset, int count) { throw NotAvailable(); }

        public IAsyncResult BeginReceive(
            byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            throw NotAvailable();
        }

        public int EndReceive(IAsyncResult asyncResult) { throw NotAvailable(); }

        /// <summary>
        /// option is a PlasticPipe.Udt.Internal.UDTOpt value.
        /// </summary>
        public void SetSocketOption(Enum option, int value) { throw NotAvailable(); }

        public void SetLingerOption(LingerOption lingerOption) { throw NotAvailable(); }

        public int GetSocketOption(Enum option) { throw NotAvailable(); }

        public void Close()
        {
        }

        static Exception NotAvailable()
        {
            return new NotSupportedException(NOT_AVAILABLE);
        }

        const string NOT_AVAILABLE =
            "UDT transport is not available: this build has no UDT library. Use a TCP or SSL endpoint.";
    }
}
