/*
 * Signals that the remote UDT peer reported an error, as a SocketException with code 10054
 * (connection reset) whose message names the server endpoint.
 */
using System.Net;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    class UdtPeerSignaledErrorException : SocketException
    {
        public UdtPeerSignaledErrorException(IPEndPoint server)
            : base(10054)
        {
            mMessage =
                "The peer side has signalled an error. Server: " + server.ToString();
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
