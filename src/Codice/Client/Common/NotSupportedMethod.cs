using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;

using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class NotSupportedMethod
    {
        /// <summary>
        /// Classifies an exception as the server not supporting the called method. A CmException
        /// never counts, whatever it wraps.
        /// </summary>
        public static bool IsNotSupportedMethodError(Exception ex)
        {
            if (ex is CmException)
                return false;

            return
                IsPlasticPipeNotSupportedMethodException(ex) ||
                    IsRemotingNotSupportedMethodException(ex);
        }

        static bool IsPlasticPipeNotSupportedMethodException(Exception ex)
        {
            // This exception happens when doing a get_repositoryinfo call when
            // the version changesets version feature is on but server is < 6.0.16.3
            // 5.0.16.x server happens MethodNotFoundException
            if (ex is MethodNotFoundException)
                return true;

            // When doing a query on a 6.0.16.x Cloud Edition server, the method exist
            // but the signature changes
            if (ex is MethodVersionNotSupportedException)
                return true;

            // Among I/O errors, only an exact, case-sensitive "End of file" message or an inner
            // SocketException with error code 10054 counts.
            if (!(ex is IOException))
                return false;

            if (ex.Message == "End of file")
                return true;

            if (ex.InnerException == null)
                return false;

            if (!(ex.InnerException is SocketException))
                return false;

            return ((SocketException)ex.InnerException).ErrorCode == 10054;
        }

        /// <summary>
        /// Any of these three types counts, whatever its message.
        /// </summary>
        static bool IsRemotingNotSupportedMethodException(Exception ex)
        {
            if (ex is System.Runtime.Remoting.RemotingException)
                return true;

            if (ex is TypeLoadException)
                return true;

            if (ex is SerializationException)
                return true;

            return false;
        }
    }
}
