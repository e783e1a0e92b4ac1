/*
 * Records a server certificate the user already approved. It adds the hostname alias when host
 * validation was needed, and then, only if certificate validation was needed, marks it accepted
 * and optionally queues it for installation.
 */
using Codice.CM.Common;

namespace PlasticPipe.Certificates
{
    public static class ServerCertificateInstaller
    {
        public static void InstallServerCertificate(
            PlasticCertInfo cert, bool addToStore)
        {
            if (cert.NeedsUserHostValidation)
                HostAliasesAcceptedByUser.Add(cert.CertHostname, cert.Hostname);

            if (!cert.NeedsUserCertValidation)
                return;

            CertificatesAcceptedByUser.AddAcceptedPlasticCertInfo(cert);

            if (addToStore)
                CertificatesPendingToBeInstalled.Add(cert);
        }
    }
}
