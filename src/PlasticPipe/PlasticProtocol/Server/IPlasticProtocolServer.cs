/*
 * Starts and stops a protocol server and lets callers replace its socket settings and X.509
 * certificate.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.PlasticProtocol.Server
{
    public interface IPlasticProtocolServer
    {
        void Start();

        void Stop();

        void UpdateSocketSettings(PlasticPipe.Server.SocketSettings socketSettings);

        void SetCertificate(X509Certificate cert);
    }
}
