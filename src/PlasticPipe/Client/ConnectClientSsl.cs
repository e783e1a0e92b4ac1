using System;
using System.IO;
#if !NETFRAMEWORK
using System.Net.Security;
using System.Security.Authentication;
using PlasticPipe.Certificates;
#endif

using Codice.CM.Common;
using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    internal static class ConnectClientSsl
    {
#if !NETFRAMEWORK
        internal static Stream Connect(Stream stream, string connectionHostname, bool leaveStreamOpen)
        {
            var sslCertificateValidator = new SslCertificateValidator(connectionHostname);

            var sslStream = new SslStream(
                stream,
                leaveStreamOpen,
                new RemoteCertificateValidationCallback(sslCertificateValidator.CertificateValidation));

            try
            {
                sslStream.AuthenticateAsClient(connectionHostname);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Connect exception: {0}. Message: {1}",
                    ex.GetType(), ex.Message);

                if (!(ex is AuthenticationException) && !(ex is IOException))
                    throw;

                // If the certificate UI is initialized (GUI) then there's no need to
                // launch the exception. The GUI will retrieve the certificate itself
                // later.
                if (CertificateUi.IsInitialized)
                    throw;

                PlasticCertInfo certInfoToConfirm = sslCertificateValidator.GetNotValidatedCertInfo();

                if (certInfoToConfirm == null)
                    throw;

                throw new CmServerCertificateException(
                    certInfoToConfirm,
                    ex.Message);
            }

            return sslStream;
        }
#endif
        static readonly ILog mLog = LogManager.GetLogger("ConnectClientSsl");
    }
}
