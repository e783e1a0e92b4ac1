/*
 * Signals that the socket was closed before connection setup finished, as a SocketException with
 * code 10061 (connection refused) whose message names the server endpoint.
 */
using System.Net;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    class UdtConnectionClosedBeforeConnectionException : SocketException
    {
        public UdtConnectionClosedBeforeConnectionException(IPEndPoint server)
            : base(10061)
        {
            mMessage =
                "Connection setup failure: the socket was closed before connection. Server: " + server.ToString();
        }

        public override string Message
        {
            get
            {
                return mMessage;
            }
        }

        private string mMessage;
    }
}
