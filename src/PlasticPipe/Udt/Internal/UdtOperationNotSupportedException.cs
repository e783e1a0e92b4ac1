/*
 * Reports UDT operations refused because of socket state or arguments, as a plain Exception rather
 * than a SocketException, so it carries no socket error code. The constructor builds one message
 * from the Error value, and the Message override returns it in place of the base text.
 */
using System;
using System.Net.Sockets;


namespace PlasticPipe.Udt.Internal
{
    /// <summary>
    /// Notice that this exception is not just used for the OperationNotSupported socket
    /// error, but also for BadParameters and some other errors.
    /// </summary>
    class UdtOperationNotSupportedException : Exception
    {
        /// <summary>
        /// Each value except InvalidOp has its own suffix in the constructor; a value added here
        /// without a matching case gets only the generic text.
        /// </summary>
        internal enum Error
        {
            InvalidOp,
            BoundSocket,
            ConnectedSocket,
            BadParameters,
            InvalidSocketId,
            UnboundSocket,
            SocketNotListening,
            RendezvousListenAccept,
            RendezvousUnbound,
            SocketStream,
            SocketDgram,
            AlreadyListeningInSamePort,
            MessageTooLargeToSend,
            InvalidEpollId,
        }

        /// <summary>
        /// The message is fixed at construction and, unlike the connection exceptions, names no
        /// server endpoint.
        /// </summary>
        internal UdtOperationNotSupportedException(Error e)
        {
            // Every value keeps this base text, and InvalidOp adds nothing to it.
            mMessage = "Operation not supported";

            // Each suffix starts with a colon and a space, so BadParameters yields "Operation not
            // supported: Bad parameters".
            switch (e)
            {
                case Error.BoundSocket:
                    mMessage += ": Cannot do this operation on a BOUND socket";
                    break;
                case Error.ConnectedSocket:
                    mMessage += ": Cannot do this operation on a CONNECTED socket";
                    break;
                case Error.BadParameters:
                    mMessage += ": Bad parameters";
                    break;
                case Error.InvalidSocketId:
                    mMessage += ": Invalid socket ID";
                    break;
                case Error.UnboundSocket:
                    mMessage += ": Cannot do this operation on an UNBOUND socket";
                    break;
                case Error.SocketNotListening:
                    mMessage += ": Socket is not in listening state";
                    break;
                case Error.RendezvousListenAccept:
                    mMessage += ": Listen/accept is not supported in rendezous connection setup";
                    break;
                case Error.RendezvousUnbound:
                    mMessage += ": Cannot call connect on UNBOUND socket in rendezvous connection setup";
                    break;
                case Error.SocketStream:
                    mMessage += ": This operation is not supported in SOCK_STREAM mode";
                    break;
                case Error.SocketDgram:
                    mMessage += ": This operation is not supported in SOCK_DGRAM mode";
                    break;
                case Error.AlreadyListeningInSamePort:
                    mMessage += ": Another socket is already listening on the same port";
                    break;
                case Error.MessageTooLargeToSend:
                    mMessage += ": Message is too large to send (it must be less than the UDT send buffer size)";
                    break;
                case Error.InvalidEpollId:
                    mMessage += ": Invalid epoll ID";
                    break;
            }
        }

        /// <summary>
        /// Overrides Exception.Message so callers see the built text; the base constructor was
        /// given no message.
        /// </summary>
        public override string Message
        {
            get
            {
                return mMessage;
            }
        }

        /// <summary>
        /// Set only by the constructor and never changed afterward.
        /// </summary>
        private string mMessage;
    }
}
