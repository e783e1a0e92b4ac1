/*
 * Signals that UDT connection setup did not finish in time, as a SocketException with code 10060
 * (timed out) whose message names the server and the timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    class UdtConnectionSetupTimeoutException : SocketException
    {
        public UdtConnectionSetupTimeoutException(IPEndPoint server, int connTimeoutMillisec)
            : base(10060)
        {
            // With connTimeoutMillisec 3000 the text reads "after 3000 ms", then hints at where to
            // raise the limit.
            mMessage = String.Format(
                "Udt can't connect to [{0}:{1}] after {2} ms. "+
                "To increase the timeout set SocketConnectTimeoutMillisec in client.conf. "+
                "Configure server.conf if the timeout happens during push/pull",
                server.Address.ToString(), server.Port, connTimeoutMillisec);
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
