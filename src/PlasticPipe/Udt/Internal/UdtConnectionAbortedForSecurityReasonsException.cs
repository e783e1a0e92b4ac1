/*
 * Signals that connection setup was aborted for security reasons, as a SocketException with code
 * 10061 (connection refused) and a message ending with the server endpoint.
 */
using System.Net;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    class UdtConnectionAbortedForSecurityReasonsException : SocketException
    {
        public UdtConnectionAbortedForSecurityReasonsException(IPEndPoint server)
            : base(10061)
        {
            mMessage =
                "Connection setup failure: abort for security reasons. Server: " + server.ToString();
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
