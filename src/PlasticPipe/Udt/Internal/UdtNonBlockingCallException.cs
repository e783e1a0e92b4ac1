/*
 * Reports a non-blocking UDT call that could not proceed, for lack of send buffer or readable
 * data, as a plain Exception whose message names the server endpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    class UdtNonBlockingCallException : Exception
    {
        internal enum Error
        {
            NoSendBuffer,
            NoReadData,
            Unknown,
        }

        internal UdtNonBlockingCallException(Error error, IPEndPoint server)
        {
            string errorMsg = "Non-blocking call failure. ";

            // Unknown has no case here, so its message keeps only the generic prefix before the
            // server part.
            switch (error)
            {
                case Error.NoSendBuffer:
                    errorMsg += "No buffer available for sending";
                    break;
                case Error.NoReadData:
                    errorMsg += "No data available for reading";
                    break;
            }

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
