/*
 * Converts an X509Certificate to X509Certificate2. It returns the same instance when it already is
 * one, and otherwise constructs a new object. Any construction failure gives false with a null
 * output, and callers then fall back to the plain X509Certificate APIs.
 */
using System.Security.Cryptography.X509Certificates;

namespace PlasticPipe.Certificates
{
    internal static class CertificateVersionConverter
    {
        internal static bool TryToConvertToVersion2(
            X509Certificate certificate, out X509Certificate2 cert_v2)
        {
            if (certificate is X509Certificate2)
            {
                cert_v2 = (X509Certificate2)certificate;
                return true;
            }

            try
            {
                cert_v2 = new X509Certificate2(certificate);
                return true;
            }
            catch
            {
                cert_v2 = null;
                return false;
            }
        }
    }
}
