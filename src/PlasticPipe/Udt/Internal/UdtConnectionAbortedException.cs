/*
 * Wraps a broken or missing UDT connection in a SocketException with error code 10053 (connection
 * aborted), whose message names the cause and the server endpoint.
 */
using System.Net;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    class UdtConnectionAbortedException : SocketException
    {
        internal enum Error
        {
            Broken,
            DoesNotExist,
        }

        public UdtConnectionAbortedException(Error error, IPEndPoint server)
            : base(10053)
        {
            // Every value other than Broken falls through to the does-not-exist text.
            string errorMsg = error == Error.Broken ?
                "Connection was broken" : "Connection does not exist";

            mMessage = errorMsg + ". Server: " + server.ToString();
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
