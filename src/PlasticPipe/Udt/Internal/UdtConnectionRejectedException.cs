/*
 * Signals that the peer rejected connection setup, as a SocketException with code 10061
 * (connection refused) whose message ends with the server endpoint.
 */
using System.Net;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    class UdtConnectionRejectedException : SocketException
    {
        public UdtConnectionRejectedException(IPEndPoint server)
            : base(10061)
        {
            mMessage = "Connection setup failure: connection rejected. Server: " + server.ToString();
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
